/*
 * Test harness that runs Daltabex.exe under mono in a fresh temporary copy of a template folder
 * and plays a tablet on port 2238. The template is laid out once per test process by
 * stubs/layout.sh. The central's standard output is collected line by line into Output. Send opens
 * the tablet connection on first use, and a background thread then appends every byte received to
 * _Received. Expect scans that list from the cursor _Read, so replies are consumed in order.
 * Dispose ends the central, then every .exe still running from the folder, then deletes the
 * folder. Tests run one at a time because every central uses the same fixed ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daltabex.Tests
{
    // Starts Daltabex.exe under Mono in a temp folder laid out by stubs/layout.sh, and plays a tablet on port 2238.
    class Central : IDisposable
    {
        /// <summary>
        /// A static initializer, so the layout is built once, on first use of Central, and each
        /// instance copies it.
        /// </summary>
        static readonly string Template = LayOut();

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "daltabex-" + Guid.NewGuid());
        public readonly List<string> Output = new List<string>();

        Process _Process;
        TcpClient _Tablet;
        List<byte> _Received;
        int _Read;

        /// <summary>
        /// remove is a path relative to the folder, deleted before the start so a test can run with
        /// that program missing.
        /// </summary>
        public Central(string args = "", string remove = null)
        {
            Run("cp", "-r " + Template + " " + Folder);
            if (remove != null)
                Run("rm", "-r " + Path.Combine(Folder, remove));
            Start(args);
        }

        /// <summary>
        /// Walks up from the build directory until it finds a folder that contains stubs. It then
        /// rebuilds layout/ from nothing and fills it from the build output and layout.sh.
        /// </summary>
        static string LayOut()
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            string root = built;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));

            string template = Path.Combine(built, "layout");
            if (Directory.Exists(template))
                Directory.Delete(template, true);
            Directory.CreateDirectory(template);
            foreach (string file in new[] { "Daltabex.exe", "BuildVersionAPP.txt" })
                File.Copy(Path.Combine(built, file), Path.Combine(template, file));
            Run("bash", Path.Combine(root, "stubs", "layout.sh") + " " + template);
            return template;
        }

        /// <summary>
        /// Runs a program to the end and fails the test on any nonzero exit code.
        /// </summary>
        static void Run(string file, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Also restarts the central in the same folder, so files it saved are kept. The tablet
        /// state is reset so the next Send connects afresh and Expect starts at 0.
        /// </summary>
        public void Start(string args = "")
        {
            _Tablet = null;
            _Received = new List<byte>();
            _Read = 0;
            _Process = new Process { StartInfo = new ProcessStartInfo("mono", "Daltabex.exe " + args) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true } };
            // Data is null when the stream closes. It is stored as an empty string so ExpectLine's
            // EndsWith never sees null.
            _Process.OutputDataReceived += (sender, line) => { lock (Output) Output.Add(line.Data ?? ""); };
            _Process.Start();
            _Process.BeginOutputReadLine();
        }

        public void Send(params byte[] command)
        {
            if (_Tablet == null)
            {
                // Retries until the central listens on 2238, up to WaitFor's 30 seconds. NoDelay
                // sends each command at once instead of holding it back to join later writes.
                WaitFor(() => { try { _Tablet = new TcpClient("127.0.0.1", 2238) { NoDelay = true }; return true; } catch (SocketException) { return false; } }, "port 2238");
                // Captured so the reader thread keeps filling this run's list even after a Start
                // replaces _Received.
                List<byte> received = _Received;
                NetworkStream stream = _Tablet.GetStream();
                new Thread(() =>
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    try
                    {
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            lock (received) received.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    }
                    catch (Exception) { } //closed
                }) { IsBackground = true }.Start();
            }
            _Tablet.GetStream().Write(command, 0, command.Length);
        }

        // Waits for a reply that starts with these bytes, after the last one waited for; returns it with all that followed.
        public byte[] Expect(params byte[] reply)
        {
            // When the lambda returns true, at holds the match position. _Read then moves only
            // past the matched prefix, so later bytes can still satisfy a later Expect. For
            // example, with 05 02 94 26 94 26 received and _Read at 0, Expect(0x5, 2) returns all
            // six bytes and sets _Read to 2.
            int at = -1;
            WaitFor(() =>
            {
                lock (_Received)
                {
                    // The bound keeps Matches inside the list.
                    for (at = _Read; at + reply.Length <= _Received.Count; at++)
                        if (Matches(at, reply))
                            return true;
                    return false;
                }
            }, "reply " + BitConverter.ToString(reply));
            lock (_Received)
            {
                _Read = at + reply.Length;
                return _Received.GetRange(at, _Received.Count - at).ToArray();
            }
        }

        bool Matches(int at, byte[] reply)
        {
            for (int i = 0; i < reply.Length; i++)
                if (_Received[at + i] != reply[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Searches all output so far, so a line printed before the call also counts.
        /// </summary>
        public void ExpectLine(string text)
        {
            WaitFor(() => { lock (Output) return Output.Exists(line => line.EndsWith(text)); }, "output " + text);
        }

        /// <summary>
        /// The central must end on its own within 30 seconds.
        /// </summary>
        public int ExitCode()
        {
            Assert.True(_Process.WaitForExit(30000), "Daltabex did not end");
            return _Process.ExitCode;
        }

        // The processes started from this folder whose command line names this file.
        public List<int> Running(string exe)
        {
            List<int> found = new List<int>();
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string commandLine = File.ReadAllText(Path.Combine(process, "cmdline"));
                    if (commandLine.Contains(Folder) && commandLine.Contains(exe))
                        found.Add(int.Parse(Path.GetFileName(process)));
                }
                catch (Exception) { } //not a process, or it has ended
            }
            return found;
        }

        public static void Kill(int pid)
        {
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { } //already ended
        }

        /// <summary>
        /// Polls every 50 ms and throws TimeoutException after 30 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> done, string what)
        {
            for (Stopwatch watch = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
                if (watch.ElapsedMilliseconds > 30000)
                    throw new TimeoutException("Waited in vain for " + what);
        }

        /// <summary>
        /// The order matters: the central is ended before the programs it started, so that the
        /// folder can be deleted last.
        /// </summary>
        public void Dispose()
        {
            _Tablet?.Close();
            if (!_Process.HasExited)
                _Process.Kill();
            _Process.WaitForExit(10000);
            Running(".exe").ForEach(Kill);
            Directory.Delete(Folder, true);
        }
    }
}
