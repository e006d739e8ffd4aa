/*
 * Runs as a Windows service that watches folders and, when files change, runs each client's stored
 * shell command against the changed path. On start it reads a JSON config found under the folder
 * named by the ALNEZA environment variable. It then loads the client list and attaches a
 * FileSystemWatcher to the path of every client that has a "<name>_cmd" file. Each create, change,
 * delete or rename event is turned into a path relative to the client root and dropped if an
 * exclude regex matches. Otherwise the "<name>_pass ... <name>@" part of the command is rewritten
 * to point at that path, and the result runs through cmd.exe with output appended to a per-client
 * exec log. Function supplies the shared helpers for error logging, shell execution, JSON
 * conversion and folder ACL edits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Configuration.Install;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace rsync_server
{
    //配置信息
    public class ClientModel
    {
        /// <summary>
        /// Used three ways: to find the "&lt;name&gt;_cmd" file, to build the regex searched for in
        /// the command, and to name the "&lt;name&gt;_exec.log" output file.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Regular expressions tested against the relative path, which starts with "/" and uses
        /// forward slashes; the first match suppresses the command. The handlers read Count
        /// directly, so this list has to be present in the config.
        /// </summary>
        public List<string> exclude { get; set; }

        /// <summary>
        /// Root folder watched, including subfolders. The event path has its backslashes turned
        /// into "/" before this value is stripped from it, so the value is only removed when
        /// written with forward slashes.
        /// </summary>
        public string path { get; set; }

        /// <summary>
        /// Overwritten in Start with the contents of the client's "_cmd" file before any watcher is
        /// attached.
        /// </summary>
        public string cmd { get; set; }
    }

    /// <summary>
    /// Base class holding the helpers that RsyncWatcher inherits and calls for logging, running
    /// commands and parsing JSON.
    /// </summary>
    public class Function
    {
        /// <summary>
        /// 路径编码处理
        /// </summary>
        public string format_path(string file_path)
        {
            // Example: "C:\a\b" becomes "C:/a/b".
            return file_path.Replace("\\", "/");
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        public void error_logs(string str)
        {
            // Appends one timestamped line to logs\error.log beside the executable, creating the
            // logs folder on first use.
            try
            {
                string logPath = AppDomain.CurrentDomain.BaseDirectory;
                logPath = logPath + "\\logs";
                // An empty user name grants nothing, so CreateDir here only creates the folder and
                // removes the Users rule.
                if (!Directory.Exists(logPath)) CreateDir(logPath, "");

                DateTime NowDate = DateTime.Now;
                string filename = logPath + "\\error.log";
                // On .NET Framework, Encoding.Default is the system ANSI code page, so non-ASCII
                // text is encoded with that page.
                Encoding code = Encoding.Default;
                string line = "[" + NowDate.ToString() + "] " + str + "\r\n";
                byte[] bytes = code.GetBytes(line);
                // OpenWrite does not truncate, and moving Position to Length makes the write
                // append instead of overwriting the start of the log.
                FileStream fs = File.OpenWrite(filename);
                fs.Position = fs.Length;
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
            }
            catch (Exception e)
            {
                // A failure while logging writes the exception to this fixed file, replacing its
                // previous contents each time.
                File.WriteAllText("C:/x.log", e.ToString());
            }
        }

        /// <summary>
        /// 进程是否存在
        /// </summary>
        public bool ProcessExists(string ProcessName)
        {
            // GetProcessesByName expects the name without the ".exe" extension.
            Process[] p = Process.GetProcessesByName(ProcessName);
            if (p.Length > 0)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// 执行系统命令
        /// </summary>
        public string ExecCmd(string command, bool returnError = false, bool noReturn = false)//执行CMD命令的方法
        {
            // Starts cmd.exe and types the command followed by "exit" into its standard input, so
            // the shell ends once the command finishes.
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "cmd.exe";        //确定程序名
            p.StartInfo.UseShellExecute = false;     //Shell的使用
            p.StartInfo.RedirectStandardError = returnError; //重定向标准错误输出
            p.StartInfo.RedirectStandardInput = true; //重定向输入
            p.StartInfo.RedirectStandardOutput = true; //重定向标准输出
            p.StartInfo.CreateNoWindow = true;      //设置不显示窗口
            p.Start();
            p.StandardInput.WriteLine(command);
            p.StandardInput.WriteLine("exit");
            string strResult = "";
            // With noReturn set, this returns "" at once, without waiting for cmd.exe or closing
            // its streams.
            if (!noReturn)
            {
                // Standard error is read to its end first, and standard output is read only if
                // that came back empty, so any error text replaces the normal output.
                if (returnError)
                {
                    strResult = p.StandardError.ReadToEnd();//命令的输出结果
                    if (strResult == "")
                    {
                        strResult = p.StandardOutput.ReadToEnd();//命令的输出结果
                    }
                }
                else
                {
                    strResult = p.StandardOutput.ReadToEnd();//命令的输出结果
                }
                // Waiting happens after the streams are read to their end, so the process has
                // already closed its output by this point.
                p.WaitForExit();
                p.StandardInput.Close();
                p.StandardOutput.Close();
                if (returnError) p.StandardError.Close();
                p.Close();
            }
            return strResult;
        }

        /// <summary>
        /// 转Json
        /// </summary>
        public string ToJson(object data, Type type)
        {
            // On failure, this returns the exception message in place of JSON.
            try
            {
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception e)
            {
                return e.Message;
            }

        }

        /// <summary>
        /// 转对象
        /// </summary>
        public object ToObject(string JsonStr, Type MyType)
        {
            try
            {
                // Failures are logged and give null. Start casts the result and reads Count at
                // once, so a null here ends up in Start's catch.
                return JsonConvert.DeserializeObject(JsonStr, MyType);
            }
            catch (Exception e)
            {
                error_logs("json_error ->> " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// 创建指定目录
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="userName">指定权限的用户名</param>
        public string CreateDir(string path, string userName="")
        {
            // Creates the folder, then grants the user full control, then removes the Users rule.
            // The result is the string "true" or "false", not a bool.
            try
            {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                if (!string.IsNullOrEmpty(userName))
                {
                    SetDirAccess(userName, path);
                }
                DelDirAccess("Users", path);

                return "true";
            }
            catch (Exception)
            {//错误时返回false.
                return "false";
            }
        }

        /// <summary>
        /// 指定文件夹授权（完全控制）
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="path">文件夹路径</param>
        public bool SetDirAccess(string userName, string path)
        {
            try
            {

                // CheckDirAccess compares only account names, so any existing rule for this user,
                // whatever its rights, skips the grant.
                if (!CheckDirAccess(path, userName))
                {
                    DirectoryInfo dInfo = new DirectoryInfo(path);
                    DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
                    // Both inheritance flags make the grant apply to every subfolder and file
                    // under the folder.
                    FileSystemAccessRule rule = new FileSystemAccessRule(
                           userName, FileSystemRights.FullControl,
                           InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                           PropagationFlags.None, AccessControlType.Allow);
                    dSecurity.AddAccessRule(rule);
                    dInfo.SetAccessControl(dSecurity);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除指定文件夹权限
        /// </summary>
        public bool DelDirAccess(string userName, string path)
        {
            try
            {
                // Returns true both when the rule was removed and when no rule named the user.
                if (CheckDirAccess(path, userName))
                {
                    DirectoryInfo dInfo = new DirectoryInfo(path);
                    DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
                    FileSystemAccessRule rule = new FileSystemAccessRule(
                           userName, FileSystemRights.FullControl,
                           InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                           PropagationFlags.None, AccessControlType.Allow);
                    dSecurity.RemoveAccessRule(rule);
                    dInfo.SetAccessControl(dSecurity);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检测指定目录是否授予了权限
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="accName">计算机名或用户名</param>
        /// <returns>true有相应权限，false没有相应权限</returns>
        public bool CheckDirAccess(string path, string accName)
        {
            // Reads explicit and inherited rules as account names and compares only the part after
            // the backslash, ignoring case. Example: "HOST\Users" gives "Users". With no
            // backslash, IndexOf is -1, so Substring(0, Length) keeps the whole string.
            DirectoryInfo dInfo = new DirectoryInfo(path);
            DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
            foreach (FileSystemAccessRule fsar in dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
            {//此处将登陆名和机器名都视为权限主体。注：本机administrator的用户全名就是机器名
                string res = fsar.IdentityReference.Value;// 2008返回DOMAIN\MyUserName,xp返回主机名\MyUserName
                string name = res.Substring(res.IndexOf(@"\") + 1, res.Length - res.IndexOf(@"\") - 1);
                if (accName.ToLower() == name.ToLower())
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the client list from the config and routes each watched folder's events to the
    /// handlers below.
    /// </summary>
    public class RsyncWatcher:Function
    {
        /// <summary>
        /// 配置信息
        /// </summary>
        public List<ClientModel> clist = new List<ClientModel>();

        /// <summary>
        /// 开始监听
        /// </summary>
        public bool Start()
        {
            // Returns true when the config is missing or has no client array, and false only after
            // an exception, which is logged.
            try
            {
                // If ALNEZA is unset, the null concatenates as empty and the path becomes
                // "/plugin/rsync/config.json".
                string configFile = Environment.GetEnvironmentVariable("ALNEZA") + "/plugin/rsync/config.json";
                if (System.IO.File.Exists(configFile))
                {
                    string configStr = System.IO.File.ReadAllText(configFile);
                    JObject configObj = (JObject)JsonConvert.DeserializeObject(configStr);
                    // Only the "client" array is read; any other keys in the config are ignored.
                    if (configObj.Property("client") != null && configObj["client"].Type == JTokenType.Array)
                    {
                        string sclientPath = Environment.GetEnvironmentVariable("ALNEZA") + "/plugin/rsync/sclient/";
                        clist = (List<ClientModel>)ToObject(configObj["client"].ToString(), typeof(List<ClientModel>));
                        for (int i = 0; i < clist.Count; i++)
                        {
                            // Example: name "web" looks for sclient/web_cmd. Clients without this
                            // file get no watcher.
                            string cmdFile = sclientPath + clist[i].name + "_cmd";
                            if (System.IO.File.Exists(cmdFile))
                            {
                                clist[i].cmd = File.ReadAllText(cmdFile);
                                // Copying the client into a local inside the loop gives each
                                // lambda its own client. Capturing i instead would make every
                                // handler read the final value of the loop counter.
                                ClientModel smodel = clist[i];

                                FileSystemWatcher fs = new FileSystemWatcher();
                                fs.Path = smodel.path;//设置需要监视的路径
                                fs.Filter = "*.*";//设置监视所有文件类型
                                fs.Changed += (s, e) => OnFileProcess(s, e, smodel);
                                fs.Created += (s, e) => OnFileProcess(s, e, smodel);
                                fs.Deleted += (s, e) => OnFileProcess(s, e, smodel);
                                fs.Renamed += (s, e) => OnFileRenamed(s, e, smodel);
                                fs.EnableRaisingEvents = true;
                                // LastWrite is not in the filter, so Changed is raised only for
                                // name, size and creation-time changes.
                                fs.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.CreationTime;
                                fs.IncludeSubdirectories = true;
                                
                            }
                        }
                    }
                }
                else
                {
                    error_logs("config配置文件不存在.");
                }
                return true;
            }
            catch (Exception ex)
            {
                error_logs("start_error ->> " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Example: path "D:/www" and event path "D:\www\img\a.png" give "/img/a.png". Characters
        /// that cmd.exe treats specially (&amp;, |, &lt;, &gt;, ^, %) are then prefixed with "^".
        /// </summary>
        private void OnFileProcess(object source, FileSystemEventArgs e, ClientModel client)
        {
            try
            {
                //Server contec is modified
                string filename = e.FullPath.Replace("\\", "/").Replace(client.path, "").Trim();
                // An empty relative path would throw here; the exception is logged by the catch
                // below.
                if (filename.Substring(0, 1) != "/") filename = "/" + filename;
                bool isok = true;
                for (int i = 0; i < client.exclude.Count; i++)
                {
                    if (Regex.IsMatch(filename, client.exclude[i]))
                    {
                        isok = false;
                        break;
                    }
                }
                if (isok)
                {
                    filename = Regex.Replace(filename, "[&|<>^%]", "^$0");
                    // For name "web" the pattern is "web_pass\s+(.+)\sweb@". Group 1 is greedy, so
                    // it runs to the last whitespace before "web@".
                    string pattern = client.name + @"_pass\s+(.+)\s" + client.name + "@";
                    string oldcmd = client.cmd;
                    Match match = Regex.Match(oldcmd, pattern);    // 匹配格式
                    if (match != null && match.Groups.Count>=2)
                    {
                        string newcmd;
                        // A path with a space is synced through its parent folder, taken from the
                        // text before the first space. Example: "/img/a b.png" splits to "/img/a",
                        // whose parent is "/img". Because the path starts with "/", the first
                        // piece always has a slash, and "/a b.txt" gives "".
                        if (filename.IndexOf(" ") >= 0)
                        {
                            string parentdir = filename.Split(' ')[0];
                            if (parentdir.LastIndexOf("/") >= 0)
                            {
                                parentdir = parentdir.Substring(0, parentdir.LastIndexOf("/"));
                            }
                            else
                            {
                                parentdir = "";
                            }
                            // Backslashes become "/" and each "//" collapses once. Example: group
                            // 1 "/data/" plus "/img" gives "/data//img", then "/data/img".
                            newcmd = client.name + "_pass " + (match.Groups[1].Value + parentdir).Replace("\\", "/").Replace("//", "/") + " " + client.name + "@";
                            // Every occurrence of the matched text is replaced, and the same
                            // relative path is appended to the end of the command.
                            oldcmd = oldcmd.Replace(match.Groups[0].Value, newcmd) + parentdir;
                        }
                        else
                        {
                            newcmd = client.name + "_pass " + (match.Groups[1].Value + filename).Replace("\\", "/").Replace("//", "/") + " " + client.name + "@";
                            oldcmd = oldcmd.Replace(match.Groups[0].Value, newcmd) + filename;
                        }

                        // Both output and errors go to the client's exec log. ExecCmd waits for
                        // cmd.exe to exit, so this event thread blocks until the command finishes.
                        ExecCmd(oldcmd + " >> " + Environment.GetEnvironmentVariable("ALNEZA") + "/plugin/rsync/sclient/" + client.name + "_exec.log 2>&1");
                    }
                }
            }
            catch (Exception ex)
            {
                error_logs("file_error ->> " + ex.ToString());
            }
        }


        /// <summary>
        /// Same steps as OnFileProcess, applied to the new path after the rename; the old name is
        /// not passed to the command.
        /// </summary>
        private void OnFileRenamed(object source, RenamedEventArgs e, ClientModel client)
        {
            try
            {
                string filename = e.FullPath.Replace("\\", "/").Replace(client.path, "").Trim();
                if (filename.Substring(0, 1) != "/") filename = "/" + filename;

                bool isok = true;
                for (int i = 0; i < client.exclude.Count; i++)
                {
                    if (Regex.IsMatch(filename, client.exclude[i]))
                    {
                        isok = false;
                        break;
                    }
                }
                if (isok)
                {
                    // Escapes cmd.exe special characters with "^", as in OnFileProcess.
                    filename = Regex.Replace(filename, "[&|<>^%]", "^$0");
                    string pattern = client.name + @"_pass\s+(.+)\s" + client.name + "@";
                    string oldcmd = client.cmd;
                    Match match = Regex.Match(oldcmd, pattern);    // 匹配格式
                    if (match != null && match.Groups.Count >= 2)
                    {
                        string newcmd;
                        if (filename.IndexOf(" ") >= 0)
                        {
                            string parentdir = filename.Split(' ')[0];
                            if (parentdir.LastIndexOf("/") >= 0)
                            {
                                parentdir = parentdir.Substring(0, parentdir.LastIndexOf("/"));
                            }
                            else
                            {
                                parentdir = "";
                            }
                            newcmd = client.name + "_pass " + (match.Groups[1].Value + parentdir).Replace("\\", "/").Replace("//", "/") + " " + client.name + "@";
                            oldcmd = oldcmd.Replace(match.Groups[0].Value, newcmd) + parentdir;
                        }
                        else
                        {
                            newcmd = client.name + "_pass " + (match.Groups[1].Value + filename).Replace("\\", "/").Replace("//", "/") + " " + client.name + "@";
                            oldcmd = oldcmd.Replace(match.Groups[0].Value, newcmd) + filename;
                        }

                        // Same shell call and log file as OnFileProcess.
                        ExecCmd(oldcmd + " >> " + Environment.GetEnvironmentVariable("ALNEZA") + "/plugin/rsync/sclient/" + client.name + "_exec.log 2>&1");
                    }
                }

            }
            catch (Exception ex)
            {
                error_logs("file_error ->> " + ex.ToString());
            }
        }
    }

    /// <summary>
    /// Service wrapper whose start creates the watcher and begins watching.
    /// </summary>
    public class rsync_server : ServiceBase
    {
        /// <summary>
        /// 文件监听
        /// </summary>
        public RsyncWatcher watcher;

        public rsync_server()
        {
            // The name the service controller uses to identify this service.
            ServiceName = "rsync_server";
        }

        protected override void OnStart(string[] args)
        {
            // The watcher is kept in a field. Start's result is ignored, so startup problems
            // appear only in error.log.
            watcher = new RsyncWatcher();
            watcher.Start();
        }
    }

    /// <summary>
    /// Entry point that hands the service to the Windows service controller.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new rsync_server()
			};
            // ServiceBase.Run blocks until the services stop and is meant to be called when the
            // service controller launches the executable.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
