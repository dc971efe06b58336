using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Alnotor.Security;
using System.Text;
using System.Threading;
using Alnotor.Warehouse;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Alnotor.Api.Tests
{
    // The OData API run by its host (the site folder with Global.asax under the ASP.NET host stand-in) on a database
    // made for the tests, called over HTTP on this machine with Basic credentials of the database's users.
    public class ApiTests
    {
        /// <summary>
        /// A new folder under the temp path, with a GUID in its name, so each test run starts from
        /// its own seed files.
        /// </summary>
        private static readonly string db = Path.Combine(Path.GetTempPath(), "api-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Start runs only on the first client.Value, which happens in Send. The default Lazy mode
        /// lets only one thread run it even if tests start in parallel.
        /// </summary>
        private static readonly Lazy<HttpClient> client = new Lazy<HttpClient>(Start);

        private static HttpClient Start()
        {
            Directory.CreateDirectory(db);
            // The uni names here become the API's names: Приход gives Docs/Incoming and
            // Перемещение gives Docs/Transfer. Поставщик, Цена and the Партии table give the
            // supplier, price and Lots/number names that the later tests use.
            File.WriteAllText(Path.Combine(db, "Alnotor.Warehouse.Environment.xml"),
                "<Environment><Id>env1</Id><DocumentTypes><DocumentType><Name>Приход</Name><Uni>Incoming</Uni></DocumentType>" +
                "<DocumentType><Name>Перемещение</Name><Uni>Transfer</Uni><Fields><FieldInfo><FieldName>Поставщик</FieldName><Uni>Supplier</Uni></FieldInfo></Fields>" +
                "<Columns><FieldInfo><FieldName>Цена</FieldName><Uni>Price</Uni></FieldInfo></Columns><Tables><DocumentTableInfo><Name>Партии</Name><Uni>Lots</Uni>" +
                "<Fields><FieldInfo><FieldName>Номер</FieldName><Uni>Number</Uni></FieldInfo></Fields></DocumentTableInfo></Tables></DocumentType></DocumentTypes>" +
                "<Tables><DocumentTableInfo><Name>Prices</Name><Fields><FieldInfo><FieldName>Цена</FieldName><Uni>Price</Uni></FieldInfo></Fields></DocumentTableInfo></Tables><Warehouses><Warehouse><Id>1</Id><Name>Main</Name></Warehouse></Warehouses></Environment>");
            // Both users have the password "secret", stored as its MD5 hash, matching the fixed
            // password Send puts in every request. clerk is an Operator and is used to check that
            // a role without access is refused.
            File.WriteAllText(Path.Combine(db, "Alnotor.Warehouse.Authorization.xml"), "<Authorization><Users>" +
                "<User><Id>u1</Id><Name>admin</Name><Password>" + MD5.ComputeMD5HashFromString("secret") + "</Password><Group>Administrator</Group></User>" +
                "<User><Id>u3</Id><Name>clerk</Name><Password>" + MD5.ComputeMD5HashFromString("secret") + "</Password><Group>Operator</Group></User></Users></Authorization>");
            // d1 is an Incoming document with item i1 (quantity 5) and a Prices row whose Цена is
            // typed as an XML Schema string. That typing is why the API returns the price as the
            // string "12.5".
            File.WriteAllText(Path.Combine(db, "d1.xml"), "<Document><Id>d1</Id><Name>П1</Name><DocumentTypeName>Приход</DocumentTypeName>" +
                "<DeclaredItems><DocumentItem><Uid>i1</Uid><ProductId>p1</ProductId><DeclaredQuantity>5</DeclaredQuantity></DocumentItem></DeclaredItems>" +
                "<Tables><DocumentTable><Name>Prices</Name><Rows><Row><Uid>r1</Uid><Fields><FieldValue><Name>Цена</Name><Value xmlns:q=\"http://www.w3.org/2001/XMLSchema\" p:type=\"q:string\" xmlns:p=\"http://www.w3.org/2001/XMLSchema-instance\">12.5</Value></FieldValue></Fields></Row></Rows></DocumentTable></Tables></Document>");

            // d2 has no name and no tables. DocumentTablesAreEdited relies on the second point:
            // after it adds and then deletes Партии, the document's table list must be empty
            // again.
            File.WriteAllText(Path.Combine(db, "d2.xml"), "<Document><Id>d2</Id><DocumentTypeName>Перемещение</DocumentTypeName>" +
                "<DeclaredItems><DocumentItem><Uid>i1</Uid><ProductId>p1</ProductId><DeclaredQuantity>2</DeclaredQuantity></DocumentItem></DeclaredItems></Document>");

            // Goes five levels up from the test binary folder, e.g.
            // tests/Alnotor.Api.Tests/bin/Debug/net48 to the repository root. This assumes the
            // same bin/Debug/net48 layout as the plugin and host paths below.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            // The example plugin is the only plugin the database gets. PluginEntitiesAreServed
            // expects it to supply a Notes group under api/v1/Plugins.
            Directory.CreateDirectory(Path.Combine(db, "Plugins"));
            File.Copy(Path.Combine(root, "src", "Alnotor.ExamplePlugin", "bin", "Debug", "net48", "Alnotor.ExamplePlugin.dll"), Path.Combine(db, "Plugins", "Alnotor.ExamplePlugin.dll"));
            string site = Path.Combine(db, "site");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // Keeps each file's path relative to the source site: the part after the source
            // folder, e.g. \bin\x.dll, is appended to db/site.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src", "Alnotor.MobileSMARTS.API", "site"), "*", SearchOption.AllDirectories))
                File.Copy(file, site + file.Substring(Path.Combine(root, "src", "Alnotor.MobileSMARTS.API", "site").Length), true);
            // Replacing /srv/alnotor/db with the temp folder makes the hosted API read and write
            // the seed files above.
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(site, "Web.config")).Replace("/srv/alnotor/db", db));

            // Binding to port 0 makes the OS pick a free port. The listener is stopped right away
            // so the host can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The host runs with the copied site as its working directory, so the "." argument
            // names that folder.
            var host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(root, "stubs", "AspNetHost", "bin", "Debug", "net48", "aspnethost.exe") + "\" . http://127.0.0.1:" + port + "/")
            {
                WorkingDirectory = site,
                UseShellExecute = false
            });
            // Kills the host when the test domain unloads or the process exits, so it does not
            // keep running after the tests.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => host.Kill();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => host.Kill();
            var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromSeconds(60) };
            // Polls $metadata up to 100 times, 200 ms apart. A refused connection surfaces from
            // Wait as an AggregateException, while any HTTP status, even an error, counts as
            // ready. If every try fails, the client is still returned and the tests fail at their
            // own requests.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    http.GetAsync("api/v1/$metadata").Wait();
                    break;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
            return http;
        }

        /// <summary>
        /// The body is attached only when json is not null. The tests that pass "" therefore still
        /// send an empty application/json body.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string url, string json = null, string user = "admin")
        {
            var request = new HttpRequestMessage(method, url);
            // For user "admin" this is Basic base64 of "admin:secret". Every user is assumed to
            // have the seed password.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":secret")));
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return client.Value.SendAsync(request).Result;
        }

        /// <summary>
        /// Always sends as admin. Asserting 200 before parsing makes a bad status show as a failed
        /// assert rather than a JSON error.
        /// </summary>
        private static JToken Get(string url)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void StartsWithTheDatabaseModel()
        {
            // "Docs/Incoming" can only appear because the Приход type in the seed environment has
            // the uni Incoming.
            HttpResponseMessage response = Send(HttpMethod.Get, "api/v1/$metadata");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Docs/Incoming", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SwaggerDocumentDescribesTheApi()
        {
            // The swagger document is read as admin, so it also needs valid credentials. The last
            // assert checks that item properties such as uid carry descriptions.
            JToken swagger = Get("swagger/docs/v1");
            Assert.Equal("2.0", (string)swagger["swagger"]);
            Assert.Contains(((JObject)swagger["paths"]).Properties(), p => p.Name.StartsWith("/api/v1/Docs"));
            Assert.NotEmpty((string)swagger["definitions"]["DocumentItem"]["properties"]["uid"]["description"]);
        }

        [Fact]
        public void DocumentsAreReadAllByIdByTypeAndTheirItems()
        {
            // Reads d1 in five ways: in the full list, by key, through its type subset, through
            // its declared items, and through its Prices table used as a navigation. Single also
            // demands exactly one Incoming document and one item.
            Assert.Contains(Get("api/v1/Docs")["value"], d => (string)d["id"] == "d1");
            Assert.Equal("П1", (string)Get("api/v1/Docs('d1')")["name"]);
            Assert.Equal("d1", (string)Get("api/v1/Docs/Incoming")["value"].Single()["id"]);
            Assert.Equal("d1", (string)Get("api/v1/Docs/Incoming('d1')")["id"]);
            Assert.Equal(5, (int)Get("api/v1/Docs('d1')/DeclaredItems")["value"].Single()["declaredQuantity"]);
            // The value comes back as the string "12.5", as stored with its xsd:string type in
            // d1.xml.
            Assert.Equal("12.5", (string)Get("api/v1/Docs('d1')/Prices")["value"].Single()["price"]);
        }

        [Fact]
        public void CreatedDocumentIsSavedWhenUpdateEnds()
        {
            // The POST must return 201, but d9.xml is checked only after the EndUpdate action on
            // the same key.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/Docs", "{\"id\":\"d9\",\"name\":\"New\",\"documentTypeName\":\"Приход\"}").StatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Docs('d9')/EndUpdate").IsSuccessStatusCode);
            Assert.Contains("<Name>New</Name>", File.ReadAllText(Path.Combine(db, "d9.xml")));
        }

        [Fact]
        public void DeletedDocumentIsRemoved()
        {
            // These two calls only set the test up: d8 must exist and be saved before the delete
            // is checked.
            Send(HttpMethod.Post, "api/v1/Docs", "{\"id\":\"d8\",\"name\":\"Gone\",\"documentTypeName\":\"Приход\"}");
            Send(HttpMethod.Post, "api/v1/Docs('d8')/EndUpdate");

            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/Docs('d8')").StatusCode);
            Assert.False(File.Exists(Path.Combine(db, "d8.xml")));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/Docs('d8')").StatusCode);
        }

        [Fact]
        public void ProductsAreUploadedWhenUpdateEnds()
        {
            // p1 must be in ProductsBook.xml after EndUpdate and readable by key afterwards.
            Assert.True(Send(HttpMethod.Post, "api/v1/Products", "{\"id\":\"p1\",\"name\":\"Молоко\"}").IsSuccessStatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Products/EndUpdate").IsSuccessStatusCode);
            Assert.Contains("Молоко", File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.ProductsBook.xml")));
            Assert.Equal("Молоко", (string)Get("api/v1/Products('p1')")["name"]);

            // p2 is saved, posted again under the same id (still expected to succeed), then
            // deleted. After the next EndUpdate the saved file must no longer contain it.
            Assert.True(Send(HttpMethod.Post, "api/v1/Products", "{\"id\":\"p2\",\"name\":\"Хлеб\"}").IsSuccessStatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Products/EndUpdate", "").IsSuccessStatusCode);
            // A repeated POST of an existing id is expected to succeed, not to be refused as a
            // duplicate.
            Assert.True(Send(HttpMethod.Post, "api/v1/Products", "{\"id\":\"p2\",\"name\":\"Хлеб\"}").IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/Products('p2')").StatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Products/EndUpdate", "").IsSuccessStatusCode);
            Assert.DoesNotContain("Хлеб", File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.ProductsBook.xml")));
        }

        [Fact]
        public void UsersAreStoredWithHashedPassword()
        {
            // The stored password must be the same MD5 form that Alnotor.Security gives for "pw",
            // never the plain text.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/Users", "{\"id\":\"u2\",\"name\":\"bob\",\"password\":\"pw\"}").StatusCode);
            Assert.Contains(MD5.ComputeMD5HashFromString("pw"), File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.Authorization.xml")));
        }

        [Fact]
        public void NewDocumentTypeGetsItsSubSet()
        {
            // Get asserts 200, so the new uni Outgoing must at once give a Docs/Outgoing subset,
            // empty because no document has the type yet.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/DocTypes", "{\"name\":\"Расход\",\"uni\":\"Outgoing\"}").StatusCode);
            Assert.Empty(Get("api/v1/Docs/Outgoing")["value"]);
        }

        [Fact]
        public void DeclaredItemsAndTableRowsAreSavedWhenUpdateEnds()
        {
            // Adds item i7 to d1 and expects it in d1.xml only after EndUpdate.
            Assert.True(Send(HttpMethod.Post, "api/v1/Docs('d1')/DeclaredItems", "{\"uid\":\"i7\",\"productId\":\"p7\",\"declaredQuantity\":3}").IsSuccessStatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Docs('d1')/EndUpdate", "").IsSuccessStatusCode);
            Assert.Contains("<ProductId>p7</ProductId>", File.ReadAllText(Path.Combine(db, "d1.xml")));
            // This PATCH goes to the collection and names the item by uid, without a productId.
            // The next assert only checks that productId p7 survives; the new quantity is not
            // checked.
            Assert.True(Send(new HttpMethod("PATCH"), "api/v1/Docs('d1')/DeclaredItems", "{\"uid\":\"i7\",\"declaredQuantity\":4}").IsSuccessStatusCode);
            Assert.Equal("p7", (string)Get("api/v1/Docs('d1')/DeclaredItems")["value"].Single(i => (string)i["uid"] == "i7")["productId"]);

            // Prices is the database-wide table, not d1's table. Its rows are saved to
            // db/Tables/Prices.xml after EndUpdate.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/Tables/Prices", "{\"uid\":\"r5\",\"price\":\"9.9\"}").StatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Tables/Prices/EndUpdate", "").IsSuccessStatusCode);
            Assert.Contains("r5", File.ReadAllText(Path.Combine(db, "Tables", "Prices.xml")));
            // After the patch and EndUpdate, exactly one row must have price "8.8", and it must be
            // r5.
            Assert.True(Send(new HttpMethod("PATCH"), "api/v1/Tables/Prices('r5')", "{\"price\":\"8.8\"}").IsSuccessStatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Tables/Prices/EndUpdate", "").IsSuccessStatusCode);
            Assert.Equal("r5", (string)Get("api/v1/Tables/Prices")["value"].Single(r => (string)r["price"] == "8.8")["uid"]);
        }

        [Fact]
        public void DocumentTablesAreEdited()
        {
            // A table can be added to a document even though the document type defines no table
            // with that name.
            Assert.True(Send(HttpMethod.Post, "api/v1/Docs('d1')/Tables", "{\"name\":\"Notes\"}").IsSuccessStatusCode);
            Assert.Contains(Get("api/v1/Docs('d1')/Tables")["value"], t => (string)t["name"] == "Notes");

            // The table is sent under its stored name Партии but read back through its uni name
            // Lots.
            Assert.True(Send(HttpMethod.Put, "api/v1/Docs('d2')/Tables", "{\"name\":\"Партии\",\"rows\":[{\"uid\":\"r2\"}]}").IsSuccessStatusCode);
            Assert.Equal("r2", (string)Get("api/v1/Docs('d2')/Lots")["value"].Single()["uid"]);
            // Deleting by the stored Russian name on the typed path must return 204 and leave d2
            // with no tables.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/Docs/Transfer('d2')/Tables('Партии')").StatusCode);
            Assert.Empty(Get("api/v1/Docs('d2')/Tables")["value"]);
        }

        [Fact]
        public void FieldsGoByTheNamesOfTheSwaggerDocumentAndAreStoredByFieldName()
        {
            // The swagger name supplier is the camel-cased uni Supplier of the Поставщик field of
            // Перемещение.
            Assert.NotNull(Get("swagger/docs/v1")["definitions"]["Document.Transfer"]["properties"]["supplier"]);
            // The JSON uses the names from the swagger document: supplier for the document, price
            // for the item column and number for the Lots field. The file must store them under
            // their field names Поставщик, Цена and Номер.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/Docs", "{\"id\":\"d7\",\"documentTypeName\":\"Перемещение\",\"supplier\":\"Склад 2\"," +
                "\"declaredItems\":[{\"uid\":\"a\",\"price\":3}],\"tables\":[{\"name\":\"Партии\",\"rows\":[{\"uid\":\"x\",\"number\":\"N5\"}]}]}").StatusCode);
            Assert.True(Send(HttpMethod.Post, "api/v1/Docs('d7')/EndUpdate", "").IsSuccessStatusCode);
            string file = File.ReadAllText(Path.Combine(db, "d7.xml"));
            Assert.Contains("<Name>Поставщик</Name>", file);
            Assert.Contains("<Name>Цена</Name>", file);
            Assert.Contains("<Name>Номер</Name>", file);

            // Each value is read back under its API name: through the typed path, through $expand,
            // and through the Lots navigation.
            Assert.Equal("Склад 2", (string)Get("api/v1/Docs/Transfer('d7')")["supplier"]);
            Assert.Equal(3, (int)Get("api/v1/Docs('d7')?$expand=declaredItems")["declaredItems"].Single()["price"]);
            Assert.Equal("N5", (string)Get("api/v1/Docs('d7')/Lots")["value"].Single()["number"]);
        }

        [Fact]
        public void DeclaredItemsAreReplacedAndDeletedWithoutTouchingTheDocument()
        {
            // The PUT changes i1's quantity from the seeded 2 to 8, and the delete must then leave
            // d2 with no items.
            Assert.True(Send(HttpMethod.Put, "api/v1/Docs/Transfer('d2')/DeclaredItems", "{\"uid\":\"i1\",\"productId\":\"p1\",\"declaredQuantity\":8}").IsSuccessStatusCode);
            Assert.Equal(8, (int)Get("api/v1/Docs('d2')/DeclaredItems")["value"].Single()["declaredQuantity"]);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/Docs('d2')/DeclaredItems('i1')").StatusCode);
            Assert.Empty(Get("api/v1/Docs('d2')/DeclaredItems")["value"]);

            // Deleting CombinedItems must give 404 and leave d2 itself in place, as the final GET
            // checks.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/v1/Docs/Transfer('d2')/CombinedItems").StatusCode);
            Assert.Equal("d2", (string)Get("api/v1/Docs('d2')")["id"]);
        }

        [Fact]
        public void ListPostIsSaved()
        {
            // A body of the form {"value":[...]} adds several entities in one POST. They are
            // checked in the files with no EndUpdate call: warehouses in the environment file,
            // user groups and users in the authorization file.
            Assert.True(Send(HttpMethod.Post, "api/v1/Warehouses", "{\"value\":[{\"id\":\"w7\",\"name\":\"Седьмой\"},{\"id\":\"w8\",\"name\":\"Восьмой\"}]}").IsSuccessStatusCode);
            string environment = File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.Environment.xml"));
            Assert.Contains("Седьмой", environment);
            Assert.Contains("Восьмой", environment);

            Assert.True(Send(HttpMethod.Post, "api/v1/UserGroups", "{\"value\":[{\"id\":\"g7\",\"name\":\"Кладовщики\"}]}").IsSuccessStatusCode);
            Assert.Contains("Кладовщики", File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.Authorization.xml")));
            Assert.True(Send(HttpMethod.Post, "api/v1/Users", "{\"value\":[{\"id\":\"u7\",\"name\":\"carol\",\"password\":\"pw\"}]}").IsSuccessStatusCode);
            Assert.Contains("carol", File.ReadAllText(Path.Combine(db, "Alnotor.Warehouse.Authorization.xml")));
        }

        [Fact]
        public void DefinitionSetsAreListed()
        {
            // Each Single holds only for the seed data: one database table Prices and one
            // warehouse Main. Document types are keyed by their stored name. Devices, Licenses and
            // the Prices rows start empty.
            Assert.Equal("Prices", (string)Get("api/v1/TablesInfo")["value"].Single()["name"]);
            Assert.Contains(Get("api/v1/DocTypes")["value"], t => (string)t["uni"] == "Incoming");
            Assert.Equal("Incoming", (string)Get("api/v1/DocTypes('Приход')")["uni"]);
            Assert.Equal("Main", (string)Get("api/v1/Warehouses")["value"].Single()["name"]);
            Assert.Empty(Get("api/v1/Devices")["value"]);
            Assert.Empty(Get("api/v1/Licenses")["value"]);
            Assert.Empty(Get("api/v1/Tables/Prices")["value"]);
        }

        [Fact]
        public void PluginEntitiesAreServed()
        {
            // The plugin entity keeps its property name Text as written, and its key is "5".
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/Plugins/Notes", "{\"id\":\"5\",\"Text\":\"Проверить склад\"}").StatusCode);
            Assert.Contains(Get("api/v1/Plugins")["value"], g => (string)g["id"] == "Notes");
            Assert.Equal("Проверить склад", (string)Get("api/v1/Plugins/Notes('5')")["Text"]);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/Plugins/Notes('5')").StatusCode);
        }

        [Fact]
        public void UnknownKeyMissingRoleAndBadBodyAreRefused()
        {
            // An unknown document key gives 404, also when a table is asked for through it, on the
            // plain path and on the typed path.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/Docs('nope')").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/Docs('nope')/Prices").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/Docs/Incoming('nope')/Prices").StatusCode);
            // clerk sends the right password yet gets 401, not 403, because the Operator group may
            // not read Docs.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/v1/Docs", null, "clerk").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/v1/Docs", "{\"id\":").StatusCode);
        }
    }
}
