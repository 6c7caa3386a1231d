using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The data file of the running alarm server stand-in (stubs/alarmserver/setup.sh), which it
    /// reads again on every request.
    /// </summary>
    static class StandIn
    {
        static string Folder
        {
            // The environment variable wins; without it the folder is /tmp/alarmserver.
            get { return Environment.GetEnvironmentVariable("ALARMSERVER_DIR") ?? "/tmp/alarmserver"; }
        }

        static string DataFile
        {
            get { return Path.Combine(Folder, "data.xml"); }
        }

        /// <summary>
        /// Puts back the shipped data, with the given machine key registered or none.
        /// </summary>
        public static void Reset(string registeredKey)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders from the test's base directory until one holds
            // stubs/alarmserver/data.xml.
            while (!File.Exists(Path.Combine(dir, "stubs", "alarmserver", "data.xml")))
                dir = Path.GetDirectoryName(dir);
            XElement data = XElement.Load(Path.Combine(dir, "stubs", "alarmserver", "data.xml"));
            // Every shipped station is removed, so afterwards only registeredKey, if given, is
            // registered.
            data.Element("stations").RemoveNodes();
            if (registeredKey != null)
                Register(data, registeredKey);
            data.Save(DataFile);
        }

        public static void Register(string machineKey)
        {
            // Goes through Edit, so each registration is a full load, change and save of the file.
            Edit(data => Register(data, machineKey));
        }

        static void Register(XElement data, string machineKey)
        {
            data.Element("stations").Add(new XElement("station", new XAttribute("machinekey", machineKey),
                new XAttribute("idvigilance", "12"), new XAttribute("name", "Centrale Nord")));
        }

        /// <summary>
        /// Loads the current file, applies the change in memory and writes it back, with no locking
        /// between the steps.
        /// </summary>
        public static void Edit(Action<XElement> change)
        {
            XElement data = XElement.Load(DataFile);
            change(data);
            data.Save(DataFile);
        }

        /// <summary>
        /// Loads a fresh copy on every read, so changes made to the returned element are not saved.
        /// </summary>
        public static XElement Data
        {
            get { return XElement.Load(DataFile); }
        }

        public static XElement Event(int id, string customer, long timet, bool withVideo = true)
        {
            // timet is Unix seconds, as Now gives; the id and customer become the idtvccrid and
            // idcustomer attributes.
            XElement e = new XElement("event", new XAttribute("idtvccrid", id), new XAttribute("idcustomer", customer),
                new XAttribute("description", "Cliente " + customer), new XAttribute("idequflags", 5),
                new XAttribute("timet", timet), new XAttribute("progr", 1), new XAttribute("objid", 3),
                new XAttribute("type", 0), new XAttribute("status", 1), new XAttribute("snapshot", "media/blank.jpg"));
            // Passing withVideo as false leaves out the video attribute altogether.
            if (withVideo)
                e.Add(new XAttribute("video", "media/clip.mp4"));
            return e;
        }

        public static void AddEvents(params XElement[] events)
        {
            Edit(data => data.Element("events").Add(events));
        }

        public static void AddCustomer(string id, string description)
        {
            Edit(data => data.Element("customers").Add(new XElement("customer", new XAttribute("idcustomer", id),
                new XAttribute("description", description), new XAttribute("enabled", "1"))));
        }

        public static long Now
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }
    }

    /// <summary>
    /// Looks members up on the target's runtime type with NonPublic and Instance flags, so private
    /// members declared in a base class are not found.
    /// </summary>
    static class Private
    {
        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                return info.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception so a test can assert on its type.
                throw ex.InnerException;
            }
        }
    }

    /// <summary>
    /// Runs a test body on a thread of its own that owns its forms, pumping their messages while
    /// it waits. A message box that opens meanwhile is answered with Answer and its text kept.
    /// </summary>
    class Gui
    {
        public DialogResult Answer = DialogResult.No;
        public string LastMessage;
        /// <summary>
        /// Kept in registration order; each form takes the first entry whose type matches exactly.
        /// </summary>
        readonly List<KeyValuePair<Type, Action<Form>>> m_handlers = new List<KeyValuePair<Type, Action<Form>>>();

        /// <summary>
        /// Runs the action once on the next form of that type that shows, such as a modal dialog.
        /// </summary>
        public void OnForm<T>(Action<T> action) where T : Form
        {
            // The cast is safe because RunHandlers only passes forms whose type equals the key.
            m_handlers.Add(new KeyValuePair<Type, Action<Form>>(typeof(T), f => action((T)f)));
        }

        public static void Run(Action<Gui> body)
        {
            // Written on the test thread and read here only after Join.
            Exception failure = null;
            Gui gui = new Gui();
            Thread thread = new Thread(() =>
            {
                // A WinForms timer ticks only while this thread pumps messages, such as in
                // WaitFor's DoEvents or a modal loop.
                System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer();
                answerer.Interval = 100;
                answerer.Tick += (s, e) => gui.AnswerMessageBoxes();
                answerer.Start();
                // A second timer, because a handler may open a message box whose modal loop needs
                // the first one to answer it.
                System.Windows.Forms.Timer handler = new System.Windows.Forms.Timer();
                handler.Interval = 100;
                handler.Tick += (s, e) => gui.RunHandlers();
                handler.Start();
                try
                {
                    body(gui);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                answerer.Stop();
                handler.Stop();
                // Disposes any forms still open, so the next test starts with none.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    form.Dispose();
            });
            // WinForms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        void RunHandlers()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Exact type match, so a subclass of a registered form type is not picked up.
                int index = m_handlers.FindIndex(h => h.Key == form.GetType());
                if (index >= 0 && form.Visible)
                {
                    Action<Form> action = m_handlers[index].Value;
                    // Removed before the action runs, so a tick re-entered from a modal loop
                    // inside the action cannot run it again.
                    m_handlers.RemoveAt(index);
                    action(form);
                }
            }
        }

        void AnswerMessageBoxes()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Matched by type name, since the message box form type is not public.
                if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                {
                    // Mono's message box draws its text: it is one of the form's string fields.
                    LastMessage = string.Join(" ", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)));
                    // Setting DialogResult on a modal form closes it with that result.
                    form.DialogResult = Answer;
                }
            }
        }

        /// <summary>
        /// Pumps messages until the condition holds; fails after the given seconds.
        /// </summary>
        public void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // With the default of 20, the condition is polled about every 50 ms for up to 20
            // seconds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked before the deadline, so a condition that has come true
                // is never reported as a timeout. A failed assertion throws on the test thread,
                // and Run rethrows it.
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
