using System;
using System.Diagnostics;
using System.IO;

namespace cb0tServer.Tests
{
    /// <summary>
    /// A second room: a copy of the built program in a folder of its own, run as a process under Xvfb.
    /// </summary>
    public class RoomProcess : IDisposable
    {
        public string Folder;
        public int Port;
        private Process process;

        /// <summary>
        /// Copies the program and writes its settings (extra: more setting elements); Start() runs it.
        /// </summary>
        public RoomProcess(string name, int port, bool show_on_list, string extra = "")
        {
            Port = port;
            Folder = Path.Combine(Path.GetTempPath(), "sb0t-room-" + Guid.NewGuid().ToString("N")) + "/";
            string bin = Path.GetDirectoryName(new Uri(typeof(ServerCore).Assembly.CodeBase).LocalPath);
            Directory.CreateDirectory(Folder + "data");

            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Folder + Path.GetFileName(file));
            if (Directory.Exists(bin + "/data"))
                foreach (string file in Directory.GetFiles(bin + "/data"))
                    File.Copy(file, Folder + "data/" + Path.GetFileName(file));

            File.WriteAllText(Folder + "data/settings.xml", "<settings><room_name>" + name + "</room_name><room_port>" + port +
                "</room_port><show_on_list>" + show_on_list + "</show_on_list><autostart>True</autostart>" + extra + "</settings>");
        }

        public string Proxy;

        public void Start()
        {
            // setsid: the process leads a group of its own, so Dispose ends xvfb-run, Xvfb and mono together.
            ProcessStartInfo start = new ProcessStartInfo("setsid", "xvfb-run -a mono cb0tServer.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            // its web lookups go to this machine: the test's proxy, or a closed port
            start.EnvironmentVariables["http_proxy"] = Proxy ?? "http://127.0.0.1:" + ServerFixture.FreePort();
            process = Process.Start(start);
            ServerFixture.WaitForPort(Port);
        }

        public void Dispose()
        {
            if (process != null)
            {
                Process.Start("kill", "-TERM -- -" + process.Id).WaitForExit();
                if (!process.WaitForExit(5000))
                    Process.Start("kill", "-KILL -- -" + process.Id).WaitForExit();
            }

            try { Directory.Delete(Folder, true); }
            catch { }
        }
    }
}
