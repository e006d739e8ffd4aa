/*
 * Calls the helpers on Function directly: path normalising, a JSON round trip of ClientModel, a
 * failed parse, nested folder creation and process lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace rsync_server.Tests
{
    public class FunctionTests
    {
        [Fact]
        public void Helpers_work_under_mono()
        {
            var function = new Function();
            // Backslashes in the input are expected to come back as forward slashes.
            Assert.Equal("/srv/www/web1/a.txt", function.format_path("/srv\\www\\web1/a.txt"));

            string json = function.ToJson(new ClientModel { name = "web1", exclude = new List<string> { "\\.tmp$" } }, typeof(ClientModel));
            var client = (ClientModel)function.ToObject(json, typeof(ClientModel));
            Assert.Equal("web1", client.name);
            Assert.Equal("\\.tmp$", client.exclude[0]);
            // Truncated JSON has to give null instead of throwing.
            Assert.Null(function.ToObject("{\"client\":", typeof(ClientModel)));

            // Both the random folder and its logs child are new, so CreateDir has to create nested
            // folders.
            string dir = Path.Combine(Path.GetTempPath(), "rsync_server_test_" + Guid.NewGuid().ToString("N"), "logs");
            Assert.Equal("true", function.CreateDir(dir, "web1"));
            Assert.True(Directory.Exists(dir));

            Assert.True(function.ProcessExists(Process.GetCurrentProcess().ProcessName));
            Assert.False(function.ProcessExists("no_such_process_" + Guid.NewGuid().ToString("N")));
        }
    }
}
