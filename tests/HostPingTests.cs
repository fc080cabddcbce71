/*
 * Tests the host-ping console program in two groups. The first group calls HostPing.Main,
 * Arguments.Parse and the log helpers in-process. It checks help text, parse errors, defaults and
 * in-place log updates, capturing output by swapping the global Console.Out. The second group runs
 * the built program as a child process under timeout, and under unshare -n for status changes. It
 * polls the log file until the expected rows appear, switches the namespace's loopback with
 * nsenter, then stops the program with SIGINT and checks the exit code, output and log. Child
 * output is collected by a background task into a StringBuilder that both sides lock.
 */
namespace HostPing.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class HelpAndArgumentTests
    {
        [Fact]
        public void HelpIsShownForHelpOptionsNoArgumentsAndOptionsWithoutHost()
        {
            // Three cases: -? alone, -dh alone (an option with no host name) and no arguments at
            // all.
            foreach (string[] args in new[] { new[] { "-?" }, new[] { "-dh" }, new string[0] })
            {
                StringWriter output = new StringWriter();
                // Console.Out is process-wide, so the original writer is restored in finally;
                // otherwise a throwing Main would leave later tests writing into this
                // StringWriter.
                TextWriter console = Console.Out;
                Console.SetOut(output);
                try
                {
                    HostPing.Main(args);
                }
                finally
                {
                    Console.SetOut(console);
                }

                string text = output.ToString();
                Assert.Matches(@"^host-ping \((Debug|Release)\) version 1\.0\.0\.0", text);
                Assert.Contains("Copyright (C) host-ping", text);
                Assert.Contains("host-ping [option...] hostName [pingTimeout [statusThreshold]]", text);
                Assert.Contains("1000: default", text);
                Assert.Contains("5000: default", text);
                Assert.Contains("host-ping 127.0.0.1 250 1000 -l host-ping.log", text);
                // Help must appear without a null-reference message, even when options are given
                // but no host name.
                Assert.DoesNotContain("Object reference", text);
            }
        }

        [Fact]
        public void ArgumentErrorsGiveResultMinusOneAndTheirMessages()
        {
            // "-l" is last, so it has no value to take; the error message names the argument as
            // written.
            Arguments missing = Arguments.Parse(new[] { "127.0.0.1", "-l" });
            Assert.Equal(-1, missing.Result);
            Assert.Equal("Argument \"-l\" error: No value provided, or the value is in the wrong format. ", missing.Exception.Message);

            // "abc" lands where pingTimeout is expected, and the number-format failure is kept as
            // the inner exception.
            Arguments number = Arguments.Parse(new[] { "127.0.0.1", "abc" });
            Assert.Equal(-1, number.Result);
            Assert.StartsWith("Argument \"abc\" error: ", number.Exception.Message);
            Assert.IsType<FormatException>(number.Exception.InnerException);

            // The -e path is checked for existence at parse time, and the message quotes the
            // option together with its value.
            Arguments action = Arguments.Parse(new[] { "-e", "/nonexistent/action", "127.0.0.1" });
            Assert.Equal(-1, action.Result);
            Assert.Equal("Argument \"-e /nonexistent/action\" error: Status change action \"/nonexistent/action\" not found. ", action.Exception.Message);
        }

        [Fact]
        public void PositionalValuesFillInOrderWithDefaults()
        {
            // -dh before the host shows options may precede positionals; 250 and 2000 fill
            // pingTimeout and then statusThreshold, and Result 1 marks a good parse.
            Arguments given = Arguments.Parse(new[] { "-dh", "127.0.0.1", "250", "2000", "-l", "x.log" });
            Assert.Equal(1, given.Result);
            Assert.Equal("127.0.0.1", given.HostName);
            Assert.Equal(250, given.PingTimeout);
            Assert.Equal(2000, given.StatusThreshold);
            Assert.Equal("x.log", given.LogFile);
            Assert.True(given.DisableHeader);

            Arguments defaults = Arguments.Parse(new[] { "127.0.0.1" });
            Assert.Equal(1000, defaults.PingTimeout);
            Assert.Equal(5000, defaults.StatusThreshold);
        }

        [Fact]
        public void UpdateLogReplacesOnlyTheLastLine()
        {
            // The file starts with one header line ending in a newline, like a log that already
            // exists.
            string log = Path.GetTempFileName();
            File.WriteAllText(log, "header\n");

            HostPing.UpdateLog(log, "first {0}", 1);
            Assert.Equal("header\nfirst 1\n", File.ReadAllText(log));

            // The second call rewrites the last line instead of adding one, so the file keeps two
            // lines.
            HostPing.UpdateLog(log, "first {0}", 2);
            Assert.Equal("header\nfirst 2\n", File.ReadAllText(log));

            // An existing log gets a blank line at start, which the next run's first update replaces.
            HostPing.AppendLog(log);
            HostPing.UpdateLog(log, "second");
            Assert.Equal("header\nfirst 2\nsecond\n", File.ReadAllText(log));
            File.Delete(log);
        }
    }

    public class MonitorTests
    {
        /// <summary>
        /// Exact first row of every log file, compared line for line.
        /// </summary>
        const string Header = "Status,     Duration , Begin               , End                 , Drops";

        static readonly string Program = Path.Combine(AppContext.BaseDirectory, "host-ping.dll");

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("host-ping").FullName;

        [Fact]
        public void MonitorLogsUpPeriodsAndStopsOnSigint()
        {
            string log = Path.Combine(folder, "up.log");

            // Both runs share one log; the second must add only its Up row under the single
            // header, giving three lines.
            for (int run = 1; run <= 2; run++)
            {
                StringBuilder output = new StringBuilder();
                // timeout sends SIGINT after 60 s at most, and --preserve-status returns
                // host-ping's own exit code rather than timeout's.
                Process process = Start(output, out Task reading, "timeout", "--preserve-status", "-s", "INT", "60", "dotnet", Program, "127.0.0.1", "250", "1000", "-l", log);
                // Run 1 waits for one Up row, run 2 for two.
                WaitFor(() => Lines(log).Count(line => line.StartsWith("Up    ,")) == run);

                Assert.Equal(0, Stop(process, reading));
                string text = output.ToString();
                Assert.Contains("Host [127.0.0.1]   Up time:  0.00:00:0", text);
                Assert.Contains("result:Success", text);
                Assert.EndsWith("\n", text);
            }

            string[] lines = Lines(log);
            Assert.Equal(3, lines.Length);
            Assert.Equal(Header, lines[0]);
            // Each Up period lasted under a minute and counted zero drops.
            Assert.All(lines.Skip(1), line => Assert.Matches(@"^Up    ,   0\.00:00:\d\d , [\d-]+ [\d:]+ , [\d-]+ [\d:]+ , 0$", line));
        }

        [Fact]
        public void StatusChangeRunsActionAndShortFlipCountsAsDrop()
        {
            string log = Path.Combine(folder, "change.log");
            string received = Path.Combine(folder, "received.txt");
            string action = Path.Combine(folder, "action.sh");
            // The action also writes more than a pipe holds to stdout and stderr.
            File.WriteAllText(action, "#!/bin/sh\necho \"$@\" >> " + received + "\nseq 30000\nseq 30000 >&2\n");
            // Marks the script executable so it can be started directly.
            Process.Start("chmod", "+x " + action).WaitForExit();

            // unshare -n gives a network namespace of its own whose loopback starts down.
            StringBuilder output = new StringBuilder();
            // In the new namespace loopback is down, so the first period logged is Down.
            Process process = Start(output, out Task reading, "unshare", "-n", "timeout", "--preserve-status", "-s", "INT", "60", "dotnet", Program, "127.0.0.1", "250", "3000", "-l", log, "-e", action);
            // The pattern matches only a log of exactly two lines: the header and a Down row.
            WaitFor(() => Lines(log) is [_, var down] && down.StartsWith("Down  ,"));

            Loopback(process, "up");
            WaitFor(() => Lines(log) is [_, _, var up] && up.StartsWith("Up    ,"));

            // Down for a single sample, far shorter than the 3000 ms threshold.
            int seen = Text(output).Length;
            Loopback(process, "down");
            WaitFor(() => Text(output).IndexOf("Down time:", seen) >= 0);
            Loopback(process, "up");
            // This Down spell is shorter than the 3000 ms threshold, so no new row appears; the
            // open Up row's drop count becomes 1 and the log stays at three lines.
            WaitFor(() => Lines(log) is [_, _, var up] && up.EndsWith(", 1"));

            Assert.Equal(0, Stop(process, reading));
            string[] lines = Lines(log);
            Assert.Equal(Header, lines[0]);
            Assert.StartsWith("Down  ,", lines[1]);
            Assert.EndsWith(", 0", lines[1]);
            Assert.StartsWith("Up    ,", lines[2]);
            Assert.Contains("statusDrops:1", Text(output));

            string[] calls = File.ReadAllLines(received);
            // The short flip calls no action; the only call expects host, Up, Down, a duration,
            // two UTC timestamps and 0 drops.
            Assert.Single(calls);
            Assert.Matches(@"^127\.0\.0\.1 Up Down 0\.00:00:\d\d [\d-]+ [\d:]+Z [\d-]+ [\d:]+Z 0$", calls[0]);
        }

        static Process Start(StringBuilder output, out Task reading, params string[] command)
        {
            // Only stdout is redirected, and ArgumentList passes each argument without shell
            // quoting.
            ProcessStartInfo startInfo = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true };
            foreach (string argument in command.Skip(1))
                startInfo.ArgumentList.Add(argument);

            Process process = Process.Start(startInfo);
            reading = Task.Run(() =>
            {
                int c;
                // Reads one character at a time, so polling sees partial lines as soon as they
                // arrive.
                while ((c = process.StandardOutput.Read()) != -1)
                    lock (output) output.Append((char)c);
            });
            return process;
        }

        /// <summary>
        /// Sends SIGINT, as Ctrl+C does; timeout hands it on to host-ping and returns its exit code
        /// once all of its output has been read.
        /// </summary>
        static int Stop(Process process, Task reading)
        {
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            // Both waits are bounded so a hung child fails the test instead of stalling it.
            Assert.True(process.WaitForExit(10000));
            Assert.True(reading.Wait(10000));
            return process.ExitCode;
        }

        static void Loopback(Process process, string state)
        {
            // Joins the network namespace of the started process by its PID and sets that
            // namespace's loopback up or down.
            Process.Start("nsenter", "-t " + process.Id + " -n ip link set lo " + state).WaitForExit();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 100 ms, about 20 s, then checks once more so a timeout
            // fails with an assertion.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        static string[] Lines(string log)
        {
            try
            {
                // The log may not exist yet; an IOException yields no lines so polling simply
                // continues.
                return File.ReadAllLines(log);
            }
            catch (IOException)
            {
                return new string[0];
            }
        }

        static string Text(StringBuilder output)
        {
            // Locks the same builder the reader task appends to, so a snapshot never catches it
            // mid-append.
            lock (output) return output.ToString();
        }
    }
}
