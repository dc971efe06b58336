// Stand-in for the product server's SOAP web service DataStorage (http://<host>:<port>/MobileSMARTS/DataStorage.asmx),
// reduced to the two operations PocketSetup calls: GetEnvironment and GetAuthorization (SOAP 1.1, document/literal,
// namespace http://tempuri.org/, the same as Alnotor.PocketSetup.DataStorage). Each returns the text of the database
// folder's Alnotor.Warehouse.Environment.xml / Alnotor.Warehouse.Authorization.xml (read on every call; "" if absent).
// The operation is the last segment of the SOAPAction header. Other paths or methods: 404; an unknown operation: SOAP fault (500).
//   mono DataStorageServer.exe <database folder> http://127.0.0.1:<port>/
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace DataStorageServer
{
    public static class Program
    {
        private const string ServicePath = "/MobileSMARTS/DataStorage.asmx";
        private const string SoapNamespace = "http://tempuri.org/";
        private const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono DataStorageServer.exe <database folder> http://127.0.0.1:<port>/");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            string prefix = args[1].EndsWith("/") ? args[1] : args[1] + "/";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("DataStorageServer: serving {0} at {1}{2}", folder, prefix, ServicePath.TrimStart('/'));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context, folder);
                }
                catch (ObjectDisposedException)
                {
                    // HttpListener already answered this request itself (e.g. 411 for a POST without a length).
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("DataStorageServer: " + e);
                    try { context.Response.Abort(); } catch { }
                }
            }
        }

        private static void Handle(HttpListenerContext context, string folder)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;

            if (request.HttpMethod != "POST"
                || !string.Equals(request.Url.AbsolutePath, ServicePath, StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            // Drain the request body (the argument is not used).
            using (Stream input = request.InputStream)
            {
                input.CopyTo(Stream.Null);
            }

            string action = (request.Headers["SOAPAction"] ?? "").Trim().Trim('"');
            string operation = action.Substring(action.LastIndexOf('/') + 1); // "http://tempuri.org/GetEnvironment"
            string fileName;
            if (operation == "GetEnvironment")
            {
                fileName = "Alnotor.Warehouse.Environment.xml";
            }
            else if (operation == "GetAuthorization")
            {
                fileName = "Alnotor.Warehouse.Authorization.xml";
            }
            else
            {
                Write(response, 500, w =>
                {
                    w.WriteStartElement("soap", "Fault", EnvelopeNamespace);
                    w.WriteElementString("faultcode", "soap:Client");
                    w.WriteElementString("faultstring", "Unknown SOAPAction: " + action);
                    w.WriteEndElement();
                });
                Console.WriteLine("DataStorageServer: unknown SOAPAction '{0}'", action);
                return;
            }

            string path = Path.Combine(folder, fileName);
            string result = File.Exists(path) ? File.ReadAllText(path) : "";
            Write(response, 200, w =>
            {
                w.WriteStartElement(operation + "Response", SoapNamespace);
                w.WriteElementString(operation + "Result", SoapNamespace, result);
                w.WriteEndElement();
            });
            Console.WriteLine("DataStorageServer: {0} -> {1} ({2} chars)", operation, fileName, result.Length);
        }

        private static void Write(HttpListenerResponse response, int status, Action<XmlWriter> writeBody)
        {
            MemoryStream buffer = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                NewLineHandling = NewLineHandling.Entitize, // keep \r of the file text through XML parsing
            };
            using (XmlWriter w = XmlWriter.Create(buffer, settings))
            {
                w.WriteStartDocument();
                w.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteStartElement("soap", "Body", EnvelopeNamespace);
                writeBody(w);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            byte[] bytes = buffer.ToArray();
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
