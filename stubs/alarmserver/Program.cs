// Stand-in for the alarm server that both programs talk to, which can't be had here: MelmeLix's
// https://alarmserver.example:27218/service/ (replies under DRAMEVAN) and VelbeNor's
// https://patrol.example/api/ (replies under AVS). It answers every operation that the two API.cs
// files call from a data file that it reads again on every request, so an event added to the
// file reaches both programs at their next poll. patrol_filter writes the file back.
// Usage: dotnet run -- <data.xml> <cert.pem> <key.pem>; media paths are relative to the data file.
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml.Linq;

// Each request loads the data file under one lock, so a patrol_filter save and another request's
// read never overlap in this server. Operate builds an element named after the operation in upper
// case. It returns that element with status 0 when the operation is unknown or a lookup it needs
// finds nothing, and with status 1 otherwise. Answer then wraps it in the root element chosen by
// the path.
string dataFile = Path.GetFullPath(args.Length > 0 ? args[0] : "data.xml");
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
object fileLock = new object();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (int port in new[] { 27218, 443 })
        kestrel.Listen(System.Net.IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

app.MapPost("/service/{operation}", (string operation, HttpRequest request) => Answer("DRAMEVAN", operation, request));
app.MapPost("/api/{operation}", (string operation, HttpRequest request) => Answer("AVS", operation, request));
app.Run();

IResult Answer(string rootName, string operation, HttpRequest request)
{
    IFormCollection form = request.ReadFormAsync().Result;
    XElement reply;
    lock (fileLock)
    {
        XElement data = XElement.Load(dataFile);
        reply = Operate(data, operation, name => form[name].ToString());
    }
    return Results.Content(new XElement(rootName, reply).ToString(), "text/xml");
}

XElement Operate(XElement data, string operation, Func<string, string> field)
{
    XElement reply = new XElement(operation.ToUpperInvariant(), new XAttribute("status", 0));
    XElement station = data.Element("stations").Elements("station")
        .FirstOrDefault(s => (string)s.Attribute("idvigilance") == field("idvigilance"));
    XElement customer = data.Element("customers").Elements("customer")
        .FirstOrDefault(c => (string)c.Attribute("idcustomer") == field("idcustomer"));
    XElement rid = data.Element("events").Elements("event")
        .FirstOrDefault(e => (string)e.Attribute("idtvccrid") == field("idtvccrid")
            && (string)e.Attribute("idcustomer") == field("idcustomer"));

    switch (operation)
    {
        case "patrol_checkin":
            XElement registered = data.Element("stations").Elements("station")
                .FirstOrDefault(s => (string)s.Attribute("machinekey") == field("machinekey"));
            if (registered == null)
                return reply;
            reply.Add(new XElement("VIGILANCE", registered.Attribute("idvigilance"), registered.Attribute("name")));
            break;

        case "patrol_info":
            if (station == null)
                return reply;
            reply.Add(new XElement("CUSTOMERS", data.Element("customers").Elements("customer").Select(c =>
                new XElement("CUSTOMER", c.Attribute("idcustomer"),
                    new XAttribute("description", HttpUtility.UrlEncode((string)c.Attribute("description"))),
                    c.Attribute("enabled")))));
            break;

        case "patrol_update":
        case "patrol_customer_rids":
            if (station == null || (operation == "patrol_customer_rids" && customer == null))
                return reply;
            int lastId = int.Parse(field("lastidtvccrid"));
            HashSet<string> wanted = data.Element("customers").Elements("customer")
                .Where(c => operation == "patrol_customer_rids" ? c == customer : (string)c.Attribute("enabled") == "1")
                .Select(c => (string)c.Attribute("idcustomer")).ToHashSet();
            reply.Add(new XElement("RIDS", data.Element("events").Elements("event")
                .Where(e => (int)e.Attribute("idtvccrid") > lastId && wanted.Contains((string)e.Attribute("idcustomer")))
                .Select(Rid)));
            break;

        case "patrol_snapshot":
        case "patrol_video":
            if (station == null || customer == null || rid == null)
                return reply;
            string[] media = operation == "patrol_snapshot" ? new[] { "snapshot" } : new[] { "video", "preview" };
            foreach (string kind in media.Where(k => rid.Attribute(k) != null))
            {
                string file = Path.Combine(Path.GetDirectoryName(dataFile), (string)rid.Attribute(kind));
                reply.Add(new XElement(kind.ToUpperInvariant() + "_DATA", Convert.ToBase64String(File.ReadAllBytes(file))));
            }
            break;

        case "patrol_object_name":
            XElement named = data.Element("objects").Elements("object").FirstOrDefault(o =>
                (string)o.Attribute("idequflags") == field("idequflags") && (string)o.Attribute("type") == field("type")
                && (string)o.Attribute("objid") == field("objid"));
            if (named == null)
                return reply;
            reply.Add(new XAttribute("name", HttpUtility.UrlEncode((string)named.Attribute("name"))));
            break;

        case "patrol_filter":
            if (station == null || customer == null)
                return reply;
            customer.SetAttributeValue("enabled", field("enabled") == "1" ? "1" : "0");
            data.Save(dataFile);
            break;

        case "patrol_check_update":
            reply.Add(data.Element("updates").Elements("update").Select(u =>
                new XElement("UPDATE", u.Attribute("version"), u.Attribute("path"))));
            break;

        default:
            return reply;
    }
    reply.SetAttributeValue("status", 1);
    return reply;
}

// One event as PatrolRid reads it: idcustomer and description URL-encoded, timet in Unix seconds.
XElement Rid(XElement e)
{
    return new XElement("RID",
        new[] { "idtvccrid", "idequflags", "timet", "progr", "objid", "type", "status" }.Select(a => e.Attribute(a)),
        new[] { "idcustomer", "description" }.Select(a => new XAttribute(a, HttpUtility.UrlEncode((string)e.Attribute(a)))));
}
