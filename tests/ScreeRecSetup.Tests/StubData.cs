using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// SetupInfo.Current and PostClient's token are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreeRecSetup.Tests
{
    /// <summary>
    /// The stub server's data folder (STUB_DATA, set by tests/run.sh): the answers that the tests
    /// put there, and the POSTs that it logs.
    /// </summary>
    static class StubData
    {
        static string Folder => Environment.GetEnvironmentVariable("STUB_DATA");

        /// <summary>Answers GET <paramref name="hostPathQuery"/> with <paramref name="text"/>, or 404 when null.</summary>
        public static void Put(string hostPathQuery, string text)
        {
            string file = Path.Combine(Folder, hostPathQuery);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (text == null)
                File.Delete(file);
            else
                File.WriteAllText(file, text);
        }

        public static List<Dictionary<string, object>> Posts(string host)
        {
            string log = Path.Combine(Folder, "posts.log");
            return (File.Exists(log) ? File.ReadAllLines(log) : new string[0])
                .Select(Json)
                .Where(post => (string)post["host"] == host).ToList();
        }

        /// <summary>
        /// The warehouse events (the JSON of each gzip part "body") that match, once there are
        /// <paramref name="count"/> of them; steps are posted without waiting, so this waits up to
        /// 30 s.
        /// </summary>
        public static List<Dictionary<string, object>> WaitForEvents(Func<Dictionary<string, object>, bool> match, int count = 1)
        {
            List<Dictionary<string, object>> events = null;
            for (int i = 0; i < 300; i++)
            {
                events = Posts("warehouse.appservice.example")
                    .Select(post => (Dictionary<string, object>)((object[])post["parts"]).Single())
                    .Where(part => (bool)part["gzip"] && ((string)part["head"]).Contains("name=body"))
                    .Select(part => Json((string)part["text"]))
                    .Where(match).ToList();
                if (events.Count >= count)
                    break;
                Thread.Sleep(100);
            }
            Assert.Equal(count, events.Count);
            return events;
        }

        public static Dictionary<string, object> Dict(object value) => (Dictionary<string, object>)value;

        public static Dictionary<string, object> Json(string text) => Dict(new JavaScriptSerializer().DeserializeObject(text));

        /// <summary>A field of a warehouse event's own properties, or null.</summary>
        public static string Prop(Dictionary<string, object> e, string key) =>
            Dict(e["properties"]).TryGetValue(key, out object value) ? value as string : null;
    }
}
