/*
 * Runs the built service end to end and checks what it does through its error log and through
 * files that reach a local rsync daemon. WithService starts it with ALNEZA set and the stubs
 * folder first on PATH, runs a test body, then kills the pid it reads from the lock file. WaitFor
 * polls for each outcome, because the service reacts to file changes in its own time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace rsync_server.Tests
{
    // The built rsync_server.exe, started with mono-service as the README starts it.
    public class ServiceTests
    {
        static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string ErrorLog = Path.Combine(ExeDir, "logs", "error.log");

        /// <summary>
        /// Walks up from the output folder to the first ancestor that holds a stubs folder, so one
        /// has to exist above it.
        /// </summary>
        static string Repo()
        {
            string dir = ExeDir;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Checks up to 100 times with a 200 ms pause after each, about 20 seconds, then returns
        /// one last check, so done can run 101 times and has to tolerate repeats.
        /// </summary>
        static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            return done();
        }

        static void Run(string file, string args)
        {
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }).WaitForExit();
        }

        static string ErrorLogText()
        {
            return File.Exists(ErrorLog) ? File.ReadAllText(ErrorLog) : "";
        }

        // Starts the service with ALNEZA at alneza and a new error log, runs body, then kills the pid in the lock file.
        static void WithService(string alneza, Action body)
        {
            string lockFile = Path.Combine(alneza, "rsync_server.lock");
            // Deleted so that any match the body finds can only come from this run.
            if (File.Exists(ErrorLog)) File.Delete(ErrorLog);
            // -d sets the service's working folder and -l sets the lock file the finally block
            // reads the pid from; the wait covers only the mono-service launcher, and the service
            // keeps running until it is killed.
            var start = new ProcessStartInfo("mono-service", "-d:" + ExeDir + " -l:" + lockFile + " rsync_server.exe") { UseShellExecute = false };
            start.EnvironmentVariables["ALNEZA"] = alneza;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Stubs come ahead of the inherited PATH, so commands the service runs are looked up
            // there first.
            start.EnvironmentVariables["PATH"] = Path.Combine(Repo(), "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            Process.Start(start).WaitForExit();
            try
            {
                body();
            }
            finally
            {
                // The body can finish before the service writes its pid, so this waits for a
                // non-empty lock file before the kill.
                WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "");
                Run("kill", File.ReadAllText(lockFile).Trim());
            }
        }

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rsync_server_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Start_without_config_logs_it()
        {
            // A fresh, empty ALNEZA folder has no config.json under it, so the expected log entry
            // is the missing-config message.
            WithService(NewFolder(), () =>
                Assert.True(WaitFor(() => ErrorLogText().Contains("config配置文件不存在."))));
        }

        [Fact]
        public void Handler_error_is_logged()
        {
            string alneza = NewFolder(), watched = NewFolder();
            Directory.CreateDirectory(alneza + "/plugin/rsync/sclient");
            // web2 has a path but no exclude list, and its cmd names a password file and a daemon
            // that are never created.
            File.WriteAllText(alneza + "/plugin/rsync/config.json", "{\"client\":[{\"name\":\"web2\",\"path\":\"" + watched + "\"}]}");
            File.WriteAllText(alneza + "/plugin/rsync/sclient/web2_cmd", "rsync -a --password-file=web2_pass " + watched + " web2@127.0.0.1::web2");
            WithService(alneza, () =>
                Assert.True(WaitFor(() =>
                {
                    // Rewriting the file on every poll keeps producing change events until the
                    // exception appears in the error log.
                    File.WriteAllText(watched + "/a.txt", "a");
                    return ErrorLogText().Contains("file_error ->> System.NullReferenceException");
                })));
        }

        [Fact]
        public void File_changes_reach_the_rsync_server()
        {
            string root = NewFolder(), alneza = root + "/alneza", watched = root + "/www", served = root + "/srv";
            string sclient = alneza + "/plugin/rsync/sclient/";
            Directory.CreateDirectory(sclient);
            Directory.CreateDirectory(watched + "/sub");
            Directory.CreateDirectory(served + "/sub");
            // Binding to port 0 lets the system pick a free port, which is then released and
            // handed to the rsync daemon.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(root + "/rsyncd.conf", "address = 127.0.0.1\nport = " + port + "\nuse chroot = no\nuid = root\ngid = root\n"
                + "[web1]\npath = " + served + "\nread only = no\nauth users = web1\nsecrets file = " + root + "/rsyncd.secrets\n");
            File.WriteAllText(root + "/rsyncd.secrets", "web1:secret\n");
            File.WriteAllText(sclient + "web1_pass", "secret");
            // rsync rejects secrets and password files that other users can read, so both are
            // limited to their owner.
            Run("chmod", "600 " + root + "/rsyncd.secrets " + sclient + "web1_pass");
            File.WriteAllText(sclient + "web1_cmd", "rsync -a --port=" + port + " --password-file=" + sclient + "web1_pass " + watched + " web1@127.0.0.1::web1");
            // After C# and JSON unescaping, the exclude entry is the regex \.tmp$, which matches
            // skip.tmp but not a.txt.
            File.WriteAllText(alneza + "/plugin/rsync/config.json", "{\"client\":[{\"name\":\"web1\",\"path\":\"" + watched + "\",\"exclude\":[\"\\\\.tmp$\"]}]}");
            File.WriteAllText(watched + "/old.txt", "renamed");

            // --no-detach keeps the daemon in this child process, so daemon.Kill in the finally
            // block stops it.
            var daemon = Process.Start(new ProcessStartInfo("rsync", "--daemon --no-detach --config=" + root + "/rsyncd.conf") { UseShellExecute = false });
            try
            {
                WithService(alneza, () =>
                {
                    Assert.True(WaitFor(() =>
                    {
                        // Repeated until a copy appears on the served side, which shows that the
                        // watcher and the daemon both work before the real changes start.
                        File.WriteAllText(watched + "/ready.txt", "ready");
                        return File.Exists(served + "/ready.txt");
                    }));
                    File.WriteAllText(watched + "/skip.tmp", "excluded");
                    File.WriteAllText(watched + "/a.txt", "hello");
                    File.WriteAllText(watched + "/sub/b.txt", "in sub");
                    // Together with the nested file and the rename, this name with & and % checks
                    // that unusual paths get through.
                    File.WriteAllText(watched + "/x&y%z.txt", "escaped");
                    File.Move(watched + "/old.txt", watched + "/new.txt");

                    Assert.True(WaitFor(() => File.Exists(served + "/a.txt") && File.ReadAllText(served + "/a.txt") == "hello"));
                    Assert.True(WaitFor(() => File.Exists(served + "/sub/b.txt")));
                    Assert.True(WaitFor(() => File.Exists(served + "/x&y%z.txt")));
                    Assert.True(WaitFor(() => File.Exists(served + "/new.txt")));
                    // This is checked only after the other files have arrived, so the excluded
                    // file had the same chance to be copied.
                    Assert.False(File.Exists(served + "/skip.tmp"));
                });
            }
            finally
            {
                daemon.Kill();
            }
        }
    }
}
