/*
 * Tests the built server-method program by writing controller sources into a temporary folder,
 * running the program on that folder and comparing the JSON it prints with an expected document.
 * Root builds the server/Controllers layout the program is pointed at, and AssertPaths runs it and
 * checks the result. The expected documents are written with single quotes, which JToken.Parse
 * accepts.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    public class ServerMethodTests
    {
        /// <summary>
        /// Each call makes a new temporary folder, so tests never see each other's controllers; the
        /// file name's extension (.cs or .vb) is kept as given.
        /// </summary>
        static string Root(params (string Name, string Source)[] controllers)
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "server", "Controllers"));
            foreach (var controller in controllers)
                File.WriteAllText(Path.Combine(root, "server", "Controllers", controller.Name), controller.Source);
            return root;
        }

        static void AssertPaths(string expected, string root)
        {
            // No input is written; the folder is passed as the only argument.
            var (output, error, exitCode) = Programs.Run("server-method", "", root);
            // Error text and exit code are compared as one tuple, so a failure shows both
            // together.
            Assert.Equal(("", 0), (error, exitCode));
            // The comparison is on parsed JSON rather than text; the actual output is passed as
            // the failure message.
            Assert.True(JToken.DeepEquals(JToken.Parse(expected), JToken.Parse(output)), output);
        }

        [Fact]
        public void DescribesCSharpActions()
        {
            // Expected: Find with no attribute becomes get, [HttpPost] post and [HttpDelete]
            // delete. Non-nullable value types such as int and bool are required, while int?,
            // DateTime? and string are not. The private Hidden method and HomeController do not
            // appear, and the Route attribute on CustomersController yields the api/Customers/List
            // path.
            AssertPaths(@"{'paths': {
                'Orders/Find': {'get': {'operationId': 'OrdersController.Find', 'parameters': [
                    {'type': 'integer', 'required': true, 'in': 'query', 'name': 'id'},
                    {'type': 'integer', 'in': 'query', 'name': 'count'},
                    {'type': 'string', 'in': 'query', 'name': 'name'},
                    {'type': 'string', 'format': 'date-time', 'in': 'query', 'name': 'since'}]},
                    'post': {'operationId': 'OrdersController.Find', 'parameters': [
                    {'type': 'string', 'in': 'body', 'name': 'name'}]}},
                'Orders/Save': {'post': {'operationId': 'OrdersController.Save', 'parameters': [
                    {'type': 'object', 'in': 'body', 'name': 'order'},
                    {'type': 'boolean', 'required': true, 'in': 'body', 'name': 'notify'}]}},
                'Orders/Remove': {'delete': {'operationId': 'OrdersController.Remove', 'parameters': [
                    {'type': 'integer', 'required': true, 'in': 'query', 'name': 'id'}]}},
                'Orders/Upload': {'get': {'operationId': 'OrdersController.Upload', 'parameters': [
                    {'type': 'array', 'items': {'type': 'string', 'format': 'binary'}, 'in': 'form', 'name': 'files'}]}},
                'api/Customers/List': {'get': {'operationId': 'CustomersController.List', 'parameters': []}}}}",
                Root(("Orders.cs", @"using System;
using System.Collections.Generic;

public class Order { public int Id { get; set; } }

public class OrdersController : Controller
{
    public string Find(int id, int? count, string name, DateTime? since) { return name; }

    [HttpPost]
    public string Find(string name) { return name; }

    [HttpPost]
    public void Save([FromBody] Order order, bool notify) { }

    [HttpDelete]
    public void Remove(int id) { }

    public void Upload([FromForm] IEnumerable<IFormFile> files) { }

    private void Hidden(int id) { }
}

[Route(""api/[controller]/[action]"")]
public class CustomersController : Controller
{
    public void List() { }
}

public class HomeController : Controller
{
    public void Index() { }
}")));
        }

        [Fact]
        public void DescribesVisualBasicActionsBesideCSharp()
        {
            // The Visual Basic controller is expected to map the same way as C#: HttpPut gives
            // put, FromBody gives body, FromForm with IList(Of IFormFile) gives a binary array,
            // and Double? gives an optional number.
            AssertPaths(@"{'paths': {
                'Customers/List': {'get': {'operationId': 'CustomersController.List', 'parameters': []}},
                'Items/Update': {'put': {'operationId': 'ItemsController.Update', 'parameters': [
                    {'type': 'object', 'in': 'body', 'name': 'item'},
                    {'type': 'integer', 'required': true, 'in': 'query', 'name': 'id'},
                    {'type': 'integer', 'in': 'query', 'name': 'count'},
                    {'type': 'number', 'in': 'query', 'name': 'ratio'},
                    {'type': 'array', 'items': {'type': 'string', 'format': 'binary'}, 'in': 'form', 'name': 'files'}]}}}}",
                Root(("Customers.cs", "public class CustomersController : Controller { public void List() { } }"), ("Items.vb", @"Imports System.Collections.Generic

Public Class Item
    Public Property Id As Integer
End Class

Public Class ItemsController
    Inherits Controller

    <HttpPut>
    Public Sub Update(<FromBody> item As Item, id As Integer, count As Integer?, ratio As Double?, <FromForm> files As IList(Of IFormFile))
    End Sub

    Private Sub Hidden()
    End Sub
End Class")));
        }

        [Fact]
        public void ReportsMissingRootAndEmptiesMissingControllers()
        {
            // With no folder argument, the program must report on standard error and exit with
            // code 1.
            var missing = Programs.Run("server-method", "");
            Assert.NotEqual("", missing.Error);
            Assert.Equal(1, missing.ExitCode);
            // An empty folder with no server/Controllers directory must still succeed and print an
            // empty paths object.
            AssertPaths("{'paths': {}}", Directory.CreateTempSubdirectory().FullName);
        }
    }
}
