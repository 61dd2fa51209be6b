using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using EC.API.MetaWeblog;
using Xunit;

namespace EC.Tests
{
    public class XmlRpcTests
    {
        [XmlRpcMissingMapping(MappingAction.Ignore)]
        public struct Sample
        {
            public string bare;
            public string text;
            public int number;
            public int i4;
            public bool flag;
            public double real;
            public DateTime when;
            public byte[] bits;
            public string[] names;
            public Inner inner;
            public string missing;
        }

        public struct Inner
        {
            public object id;
        }

        public class EchoService : XmlRpcService
        {
            [XmlRpcMethod("test.echo")]
            public Sample Echo(Sample sample)
            {
                return sample;
            }
        }

        private static XElement Call(XmlRpcService service, string methodName, string paramsXml)
        {
            string request = "<?xml version=\"1.0\"?><methodCall><methodName>" + methodName + "</methodName><params>" + paramsXml + "</params></methodCall>";
            using (Stream response = service.Invoke(new MemoryStream(Encoding.UTF8.GetBytes(request))))
            {
                return XDocument.Load(response).Root;
            }
        }

        private static string Member(XElement structure, string name)
        {
            XElement value = structure.Elements("member").Single(c => c.Element("name").Value == name).Element("value");
            return value.Elements().First().Name.LocalName + ":" + string.Concat(value.Elements().First().Nodes().Select(c => c.ToString(SaveOptions.DisableFormatting)));
        }

        [Fact]
        public void Service_reads_and_writes_each_value_type()
        {
            XElement response = Call(new EchoService(), "test.echo",
                "<param><value><struct>" +
                "<member><name>bare</name><value> bare &amp; text </value></member>" +
                "<member><name>text</name><value><string>typed</string></value></member>" +
                "<member><name>number</name><value><int>-7</int></value></member>" +
                "<member><name>i4</name><value><i4>42</i4></value></member>" +
                "<member><name>flag</name><value><boolean>1</boolean></value></member>" +
                "<member><name>real</name><value><double>-2.5</double></value></member>" +
                "<member><name>when</name><value><dateTime.iso8601>20120305T10:11:12</dateTime.iso8601></value></member>" +
                "<member><name>bits</name><value><base64>aGVs\nbG8=</base64></value></member>" +
                "<member><name>names</name><value><array><data><value>a</value><value><string>b</string></value></data></array></value></member>" +
                "<member><name>inner</name><value><struct><member><name>id</name><value><i4>5</i4></value></member></struct></value></member>" +
                "<member><name>unknown</name><value>skipped</value></member>" +
                "</struct></value></param>");

            XElement result = response.Element("params").Element("param").Element("value").Element("struct");
            Assert.Equal("string: bare &amp; text ", Member(result, "bare"));
            Assert.Equal("string:typed", Member(result, "text"));
            Assert.Equal("int:-7", Member(result, "number"));
            Assert.Equal("int:42", Member(result, "i4"));
            Assert.Equal("boolean:1", Member(result, "flag"));
            Assert.Equal("double:-2.5", Member(result, "real"));
            Assert.Equal("dateTime.iso8601:20120305T10:11:12", Member(result, "when"));
            Assert.Equal("base64:aGVsbG8=", Member(result, "bits"));
            Assert.Equal("array:<data><value><string>a</string></value><value><string>b</string></value></data>", Member(result, "names"));
            Assert.Equal("struct:<member><name>id</name><value><int>5</int></value></member>", Member(result, "inner"));
            // A null member is left out; an unknown member is not echoed.
            Assert.Equal(new[] { "bare", "text", "number", "i4", "flag", "real", "when", "bits", "names", "inner" },
                result.Elements("member").Select(c => c.Element("name").Value));

            // Inner has no Ignore mapping, so its missing member is a fault.
            Assert.Equal(XmlRpcService.ErrorCode, FaultCode(Call(new EchoService(), "test.echo",
                "<param><value><struct><member><name>inner</name><value><struct></struct></value></member></struct></value></param>")));
        }

        private static int FaultCode(XElement response)
        {
            XElement structure = response.Element("fault").Element("value").Element("struct");
            return int.Parse(structure.Elements("member").Single(c => c.Element("name").Value == "faultCode").Element("value").Value);
        }

        private static string Param(string value)
        {
            return "<param><value>" + value + "</value></param>";
        }

        [Fact]
        public void Blog_client_posts_edits_and_deletes_through_metaweblog()
        {
            TestSite.Install();
            // Outside a request: permalinks are left out.
            HttpContext.Current = null;
            var service = new MetaWeblog();
            string user = TestSite.AdminName, password = TestSite.AdminPassword;

            XElement created = Call(service, "metaWeblog.newPost", Param("1") + Param(user) + Param(password) +
                Param("<struct><member><name>title</name><value>From a client</value></member>" +
                    "<member><name>description</name><value>&lt;p&gt;Body&lt;/p&gt;</value></member>" +
                    "<member><name>categories</name><value><array><data><value>bloging</value></data></array></value></member></struct>") +
                Param("<boolean>1</boolean>"));
            Assert.Null(created.Element("fault"));
            string id = created.Element("params").Element("param").Element("value").Value;

            Post post = service.GetPost(id, user, password);
            Assert.Equal("From a client", post.title);
            Assert.Equal("<p>Body</p>", post.description);
            Assert.Equal(new[] { "bloging" }, post.categories);
            Assert.Equal("from-a-client", post.wp_slug);
            Assert.Contains(service.GetRecentPosts("1", user, password, 10), c => (string)c.postid == id);

            Assert.True(service.EditPost(id, user, password, new Post { title = "Edited", categories = new string[0] }, false));
            post = service.GetPost(id, user, password);
            Assert.Equal("Edited", post.title);
            Assert.Equal("<p>Body</p>", post.description);
            Assert.Empty(post.categories);

            Assert.True(service.DeletePost("", id, user, password, true));
            Assert.DoesNotContain(service.GetRecentPosts("1", user, password, 10), c => (string)c.postid == id);

            XElement denied = Call(service, "blogger.getUsersBlogs", Param("") + Param(user) + Param("wrong password"));
            Assert.Equal(XmlRpcService.ErrorCode, FaultCode(denied));
        }
    }
}
