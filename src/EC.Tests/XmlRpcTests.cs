/*
 * Drives the MetaWeblog XML-RPC service against the one installed test site, partly as raw XML
 * through the service's request pipeline and partly by calling its methods directly. A single test
 * creates a post, reads it back, edits it, deletes it, then checks that wrong credentials come
 * back as a fault. Every call uses the admin name and password that the install created. The raw
 * calls check request parsing and fault encoding, while the direct calls return typed results that
 * are easier to assert on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using EC.API.MetaWeblog;
using EC.Controllers;
using Xunit;

namespace EC.Tests
{
    public class XmlRpcTests
    {
        /// <summary>
        /// Wraps a method name and ready-made param markup in a methodCall document, so paramsXml
        /// must already be well-formed XML-RPC value markup.
        /// </summary>
        private static XElement Call(XmlRpcService service, string methodName, string paramsXml)
        {
            string request = "<?xml version=\"1.0\"?><methodCall><methodName>" + methodName + "</methodName><params>" + paramsXml + "</params></methodCall>";
            // The service reads the request from the stream and writes its answer to a new stream,
            // which is disposed once it has been parsed.
            using (Stream response = service.Invoke(new MemoryStream(Encoding.UTF8.GetBytes(request))))
            {
                return XDocument.Load(response).Root;
            }
        }

        /// <summary>
        /// Reads the faultCode member of a fault response; Single throws if the struct has no such
        /// member or has it twice.
        /// </summary>
        private static int FaultCode(XElement response)
        {
            XElement structure = response.Element("fault").Element("value").Element("struct");
            return int.Parse(structure.Elements("member").Single(c => c.Element("name").Value == "faultCode").Element("value").Value);
        }

        private static string Param(string value)
        {
            return "<param><value>" + value + "</value></param>";
        }

        /// <summary>
        /// A single test covers the whole create, read, edit and delete cycle, so each step relies
        /// on the state left by the one before.
        /// </summary>
        [Fact]
        public void BlogClientPostsEditsAndDeletesThroughMetaWeblog()
        {
            TestSite.Install();
            // Only sets HttpContext.Current and the signed-out user for a request to the service's
            // address; the controller it returns is discarded.
            TestSite.Controller<BlogController>("/metaweblog.axd");
            var service = new MetaWeblog();
            string user = TestSite.AdminName, password = TestSite.AdminPassword;

            // The description is entity-escaped, so the service receives the text "<p>Body</p>" as
            // a string. The check on categories below passes only if the site already has a tag
            // named "bloging", because unknown names are dropped.
            XElement created = Call(service, "metaWeblog.newPost", Param("1") + Param(user) + Param(password) +
                Param("<struct><member><name>title</name><value>From a client</value></member>" +
                    "<member><name>description</name><value>&lt;p&gt;Body&lt;/p&gt;</value></member>" +
                    "<member><name>categories</name><value><array><data><value>bloging</value></data></array></value></member></struct>") +
                Param("<boolean>1</boolean>"));
            Assert.Null(created.Element("fault"));
            // Value joins all text beneath the value element, so this works whether or not the id
            // is wrapped in a string element.
            string id = created.Element("params").Element("param").Element("value").Value;

            Post post = service.GetPost(id, user, password);
            Assert.Equal("From a client", post.title);
            Assert.Equal("<p>Body</p>", post.description);
            Assert.Equal(new[] { "bloging" }, post.categories);
            // No wp_slug was sent, so the slug comes from the title: "From a client" becomes
            // "from-a-client".
            Assert.Equal("from-a-client", post.wp_slug);
            Assert.Equal("http://127.0.0.1/post/" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/from-a-client", post.permalink);
            Assert.Contains(service.GetRecentPosts("1", user, password, 10), c => (string)c.postid == id);

            // The description is left null, so the body is kept. An empty categories array is not
            // null, so it clears every tag.
            Assert.True(service.EditPost(id, user, password, new Post { title = "Edited", categories = new string[0] }, false));
            post = service.GetPost(id, user, password);
            Assert.Equal("Edited", post.title);
            Assert.Equal("<p>Body</p>", post.description);
            Assert.Empty(post.categories);

            Assert.True(service.DeletePost("", id, user, password, true));
            Assert.DoesNotContain(service.GetRecentPosts("1", user, password, 10), c => (string)c.postid == id);

            // Sent through Call, so the exception thrown by the credential check comes back as a
            // fault response instead of reaching the test.
            XElement denied = Call(service, "blogger.getUsersBlogs", Param("") + Param(user) + Param("wrong password"));
            Assert.Equal(XmlRpcService.ErrorCode, FaultCode(denied));
        }
    }
}
