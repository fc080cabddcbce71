/*
 * Monitors whether a host answers pings, checking about once a second from the console, until the
 * cancel key is pressed. Consecutive results are grouped into Up and Down periods, and each period
 * gets one CSV-style row in an optional log file. Main takes its settings from Arguments.Parse,
 * and GetPingStatus maps each PingHost reply to a LinkStatus. A different result counts as a
 * status change only once the old status has gone unconfirmed for longer than the status
 * threshold. While a period is open, UpdateLog rewrites the file's last row in place; on each
 * accepted change an optional program runs through Spawn.Process, which waits for it to exit.
 */
namespace HostPing
{
    using System;
    using System.IO;
    using System.Text;
    using System.Reflection;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Diagnostics;

    public class HostPing
    {
        /// <summary>
        /// Unknown is only a starting value; the loop replaces it with the first ping's result, so
        /// the first iteration never counts as a change.
        /// </summary>
        enum LinkStatus
        {
            Unknown,
            Up,
            Down
        }

        /// <summary>
        /// Set by the cancel-key handler and checked once per loop iteration, so monitoring stops
        /// after the current ping and sleep finish.
        /// </summary>
        static bool cancelKeyPressed = false;

        /// <summary>
        /// Opens the file in append mode on each call, so nothing stays open between writes. With
        /// the default empty format and no arguments it writes only a line break, which Main uses
        /// to start a new row. Any failure, including a null file name when no log was requested,
        /// is swallowed.
        /// </summary>
        public static void AppendLog(string fileName, string format = "", params object[] arg)
        {
            try
            {
                using (StreamWriter streamWriter = new StreamWriter(fileName, true))
                {
                    streamWriter.WriteLine(format, arg);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Replaces the file's last line by finding where it starts, truncating there, then
        /// appending. For "hdr\r\nrow\r\n" the last line break is the trailing one, so the search
        /// repeats before it and finds index 3; the cut is 3 + 2 = 5, keeping "hdr\r\n". A missing
        /// file throws on opening, so nothing is written.
        /// </summary>
        public static void UpdateLog(string fileName, string format, params object[] arg)
        {
            try
            {
                long Length;                

                using (StreamReader streamReader = new StreamReader(fileName))
                {
                    // Only the last 1024 bytes are read, so the final line must fit in that
                    // window; for shorter files reading starts at 0.
                    long Start = streamReader.BaseStream.Length - 1024;
                    if (Start < 0) Start = 0;

                    streamReader.BaseStream.Position = Start;

                    string Trailing = streamReader.ReadToEnd();

                    long IndexOfNewLine = Trailing.LastIndexOf(Environment.NewLine);

                    // A trailing line break ends the last line rather than starting an empty one,
                    // so the search is repeated on the text before it.
                    if (IndexOfNewLine == (Trailing.Length - Environment.NewLine.Length))
                        IndexOfNewLine = Trailing.Substring(0, Trailing.Length - Environment.NewLine.Length).LastIndexOf(Environment.NewLine);

                    // With no earlier line break, the cut point becomes the end of the stream and
                    // nothing is removed; for "hdr\r\n" the length stays 5 and the new row follows
                    // the header.
                    IndexOfNewLine = ((IndexOfNewLine == -1) ? (streamReader.BaseStream.Length - Start) : IndexOfNewLine + Environment.NewLine.Length);

                    Length = Start + IndexOfNewLine;
                }

                // File.OpenWrite does not truncate by itself, so SetLength makes the cut before
                // the new line is appended.
                using (FileStream fileStream = File.OpenWrite(fileName))
                {
                    fileStream.SetLength(Length);
                }

                AppendLog(fileName, format, arg);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Parses the arguments, then shows help, runs the monitoring loop or reports the parse
        /// error; any exception escaping these steps is printed as its message only.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                Arguments arguments = Arguments.Parse(args);

                switch (arguments.Result)
                {
                    case 0:
                        ShowHelp(arguments);
                        break;

                    case 1: 
                        {
                            // Writing the header or an empty line first creates the file if needed
                            // and leaves an empty last line for the first UpdateLog to replace.
                            if (!arguments.DisableHeader && !File.Exists(arguments.LogFile))
                                AppendLog(arguments.LogFile, "Status,     Duration , Begin               , End                 , Drops");
                            else
                                AppendLog(arguments.LogFile);                               

                            // The handler cancels termination, so the cancel key ends the loop
                            // below and the closing newline is still written.
                            Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);

                            LinkStatus pingStatus, pingStatusOld;
                            DateTime timeBegin, timeEnd;

                            // timeBegin marks the start of the current period and timeEnd the last
                            // time its status was confirmed.
                            timeBegin = timeEnd = DateTime.Now;

                            // statusDrops counts brief opposite results inside the current period;
                            // pendingDrops holds one such result until the old status is seen
                            // again, so a run of short failures counts as a single drop.
                            int statusDrops = 0;
                            int pendingDrops = 0;

                            pingStatusOld = pingStatus = LinkStatus.Unknown;

                            while (!cancelKeyPressed)
                            {
                                IPStatus ipStatus;
                                long roundtripTime;

                                DateTime now = DateTime.Now;

                                pingStatus = GetPingStatus(arguments, out ipStatus, out roundtripTime);

                                if (pingStatusOld == LinkStatus.Unknown)
                                    pingStatusOld = pingStatus;

                                string durationText;

                                // With the default 5000 ms threshold and one ping per second, an
                                // Up host that starts failing is logged as Down around the sixth
                                // failed ping; if it answers before that, the failures add one
                                // drop to the Up period.
                                if (pingStatusOld != pingStatus)
                                {
                                    // Measured from timeEnd, this shows how long the differing
                                    // result has persisted.
                                    durationText = TimeSpanText(DateTime.Now - timeEnd);

                                    if ((DateTime.Now - timeEnd).TotalMilliseconds > arguments.StatusThreshold)
                                    {
                                        // Blanks the console status line and returns the cursor
                                        // before the closing row is written.
                                        Console.Write("\r".PadLeft(100));
                                        // The open row is rewritten once more with the closed
                                        // period, and the blank line after it makes the next
                                        // UpdateLog start a new row instead of overwriting this
                                        // one.
                                        UpdateLog(arguments.LogFile, "{0,-5} , {1} , {2} , {3} , {4}", pingStatusOld, TimeSpanText(timeEnd - timeBegin), timeBegin.ToString("u").TrimEnd('Z'), timeEnd.ToString("u").TrimEnd('Z'), statusDrops);
                                        AppendLog(arguments.LogFile);

                                        if (arguments.StatusAction != null)
                                        {
                                            try
                                            {
                                                // Passes host, new status, old status, period
                                                // length, quoted begin and end times (the "u" format
                                                // contains a space) and the drop count.
                                                // Spawn.Process blocks until the program exits, so a
                                                // slow action delays the next ping.
                                                string statusArguments = string.Format("{0} {1} {2} {3} \"{4}\" \"{5}\" {6}", arguments.HostName, pingStatus, pingStatusOld, TimeSpanText(timeEnd - timeBegin), timeBegin.ToString("u"), timeEnd.ToString("u"), statusDrops);
                                                Spawn.Process(arguments.StatusAction, statusArguments);
                                            }
                                            catch (Exception error)
                                            {
                                                Console.WriteLine("Unable to execute status change action: {0}", error.Message);
                                            }
                                        }

                                        // The new period is taken to begin at the old status's
                                        // last confirmation, not at the first differing ping.
                                        pingStatusOld = pingStatus;
                                        timeBegin = timeEnd;
                                        timeEnd = DateTime.Now;

                                        statusDrops = pendingDrops = 0;
                                    }
                                    else
                                        pendingDrops = 1;
                                }
                                else
                                {
                                    // Same status again: the period is extended and any held drop
                                    // is folded in.
                                    timeEnd = DateTime.Now;
                                    statusDrops += pendingDrops;
                                    pendingDrops = 0;

                                    durationText = TimeSpanText(DateTime.Now - timeBegin);
                                }

                                Console.Write("Host [{0}] {1,4} time:{2}   result:{3}   tripTime:{4}ms   statusDrops:{5}                  \r", arguments.HostName, pingStatus, durationText, ipStatus, roundtripTime, statusDrops);

                                // Rewritten every iteration, replacing the previous row, so the
                                // log's last row tracks the open period.
                                UpdateLog(arguments.LogFile, "{0,-5} , {1} , {2} , {3} , {4}", pingStatusOld, TimeSpanText(timeEnd - timeBegin), timeBegin.ToString("u").TrimEnd('Z'), timeEnd.ToString("u").TrimEnd('Z'), statusDrops);

                                // Sleeps for the rest of a one-second slot measured from before
                                // the ping: a 250 ms ping leads to a 750 ms sleep, and a ping over
                                // a second gets no sleep.
                                int Time = 1000 - (int)(DateTime.Now - now).TotalMilliseconds;

                                if (Time > 0)
                                    Thread.Sleep(Time);
                            }

                            Console.WriteLine();
                        }
                        break;

                    case -1:
                        // Parse errors are rethrown so the catch below prints only their message.
                        throw arguments.Exception;                        
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Runs when the console cancel key is pressed; setting Cancel keeps the process alive so
        /// the loop can end normally.
        /// </summary>
        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            cancelKeyPressed = true;
            e.Cancel = true;
        }

        /// <summary>
        /// Only IPStatus.Success counts as Up. A null reply, which PingHost returns when sending
        /// throws, counts as Down and reports Unknown with a trip time of -1 for display.
        /// </summary>
        static LinkStatus GetPingStatus(Arguments arguments, out IPStatus ipStatus, out long roundtripTime)
        {
            PingReply pingReply = PingHost(arguments.HostName, arguments.PingTimeout);

            LinkStatus pingStatus;

            if (pingReply != null)
            {
                pingStatus = (pingReply.Status == IPStatus.Success) ? LinkStatus.Up : LinkStatus.Down;

                ipStatus = pingReply.Status;
                roundtripTime = pingReply.RoundtripTime;
            }
            else
            {
                pingStatus = LinkStatus.Down;
                ipStatus = IPStatus.Unknown;
                roundtripTime = -1;
            }

            return pingStatus;
        }

        /// <summary>
        /// The defaults shown for timeout and threshold come from the Arguments instance, which
        /// Parse fills with 1000 and 5000 when they are not given.
        /// </summary>
        static void ShowHelp(Arguments arguments)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCopyrightAttribute assemblyCopyrightAttribute = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
            AssemblyConfigurationAttribute assemblyConfigurationAttribute = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyConfigurationAttribute));

            AssemblyName nameOfExecutingAssembly = assembly.GetName();

            Console.WriteLine("{0} ({1}) version {2}", nameOfExecutingAssembly.Name, assemblyConfigurationAttribute.Configuration, nameOfExecutingAssembly.Version.ToString());
            Console.WriteLine(assemblyCopyrightAttribute.Copyright);
            Console.WriteLine();

            Console.WriteLine("Usage ([] means optional, ... means one or more):");
            Console.WriteLine("\t{0} [option...] hostName [pingTimeout [statusThreshold]] ", nameOfExecutingAssembly.Name);
            Console.WriteLine();

            Console.WriteLine("Options\t\t: Changes the behavior of {0}.", nameOfExecutingAssembly.Name);
            Console.WriteLine("\t\t  -?   display this help text");
            Console.WriteLine("\t\t  -e   ... execute action on status change.");
            Console.WriteLine("\t\t  -dh  disable log file header output.");
            Console.WriteLine("\t\t  -l   log to file.");

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("hostName\t: Fully qualified domain name (FQDN) or ip address to test it's upstatus.");


            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("pingTimeout\t: The maximum number of milliseconds (after sending the echo message) to wait for the ICMP echo reply message. {0}: default", arguments.PingTimeout);

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("statusThreshold\t: The minimal number of milliseconds for a host status change to be registerd. {0}: default", arguments.StatusThreshold);

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Examples\t: Some possible command lines.");
            Console.WriteLine("\t\t  host-ping 127.0.0.1");
            Console.WriteLine("\t\t  host-ping 127.0.0.1 250");
            Console.WriteLine("\t\t  host-ping 127.0.0.1 250 1000");
            Console.WriteLine("\t\t  host-ping 127.0.0.1 250 1000 -l host-ping.log");
        }

        /// <summary>
        /// Adds half a second before whole seconds are taken, so the value is rounded: 4.6 s
        /// becomes 5.1 s and prints as "  0.00:00:05". Days are right-aligned in three characters
        /// to keep log columns lined up.
        /// </summary>
        static string TimeSpanText(TimeSpan timeSpan)
        {
            timeSpan = timeSpan.Add(TimeSpan.FromMilliseconds(500));
            return string.Format("{0,3}.{1:00}:{2:00}:{3:00}", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
        }

        /// <summary>
        /// Sends one echo request with a 32-byte payload and fragmentation disabled; the Ping is
        /// disposed on return. Any exception from Send, such as for a name that cannot be resolved,
        /// becomes a null reply.
        /// </summary>
        static PingReply PingHost(string hostName, int pingTimeout)
        {
            using Ping pingSender = new Ping();

            // Create a buffer of 32 bytes of data to be transmitted.
            byte[] data = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");

            try
            {
                return pingSender.Send(hostName, pingTimeout, data, new PingOptions { DontFragment = true });
            }
            catch
            {

            }

            return null;
        }
    }

    /// <summary>
    /// Result tells Main what to do: 0 shows help, 1 starts monitoring, and -1 means Exception
    /// holds a parse error.
    /// </summary>
    public class Arguments
    {
        bool verbose = false;

        int result = 0;
        bool disableHeader = false;

        string hostName = null;
        int? pingTimeout = null;
        int? statusThreshold = null;

        Exception exception;
        string statusAction = null;

        public bool Verbose
        {
            get { return verbose; }
        }        
        
        public string HostName
        {
            get { return hostName; }
        }

        /// <summary>
        /// Reading Value throws if unset; Parse sets a default on every path that does not end in
        /// an error, for this and StatusThreshold.
        /// </summary>
        public int PingTimeout
        {
            get { return pingTimeout.Value; }
        }

        public int StatusThreshold
        {
            get { return statusThreshold.Value; }
        }
        
        public Exception Exception
        {
            get { return exception; }
        }

        /// <summary>
        /// Stays null unless -l is given, and the log helpers then swallow their failures, so
        /// nothing is written.
        /// </summary>
        public string LogFile
        {
            get;
            private set;
        }

        public int Result
        {
            get { return result; }
        }

        public string StatusAction
        {
            get { return statusAction; }
        }

        public bool DisableHeader
        {
            get { return disableHeader; }
        }

        /// <summary>
        /// Reads the tokens left to right. Because a host name sets Result to 1 and a help flag
        /// sets it to 0, whichever comes last wins: "-? host" monitors, "host -?" shows help.
        /// </summary>
        public static Arguments Parse(string[] args)
        {
            Arguments arguments = new Arguments();

            // Holds the current token and, for -e, its value, so an error message can quote the
            // argument being read.
            string[] argument = new string[2];

            try
            {
                if (args.Length >= 1)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        argument[0] = args[i];
                        argument[1] = "";

                        switch (argument[0])
                        {
                            case "-help":
                            case "-?":
                            case "-h":
                                arguments.result = 0;
                                break;

                            case "-dh":
                                arguments.disableHeader = true;
                                break;                                

                            case "-l":
                                // A flag at the end of the list makes args[++i] throw
                                // IndexOutOfRangeException, reported below as a missing value.
                                arguments.LogFile = args[++i];
                                break;                                

                            case "-e":
                                arguments.statusAction = argument[1] = args[++i];

                                // The action program must exist as a file at parse time, otherwise
                                // parsing stops with an error.
                                if (!File.Exists(arguments.statusAction))
                                    throw new Exception(string.Format("Status change action \"{0}\" not found.", arguments.statusAction));
                                break;
                                
                            case "-v":
                                arguments.verbose = true;
                                break;

                            case "-??":
                                arguments.verbose = true;
                                arguments.result = 0;
                                break;

                            default:
                                // The first unrecognised token becomes the host name and selects
                                // monitoring. The next two are parsed as timeout and threshold,
                                // where a non-numeric value throws FormatException; further tokens
                                // are ignored.
                                if (arguments.hostName == null)
                                {
                                    arguments.hostName = argument[0];
                                    arguments.result = 1;
                                }
                                else if (!arguments.pingTimeout.HasValue)
                                    arguments.pingTimeout = int.Parse(argument[0]);                                
                                else if (!arguments.statusThreshold.HasValue)
                                    arguments.statusThreshold = int.Parse(argument[0]);
                                break;
                        }
                    }
                }
                else
                    arguments.result = 0;

                // Defaults are applied after the loop so either number may be omitted; they are
                // skipped when parsing failed.
                if (!arguments.statusThreshold.HasValue)
                    arguments.statusThreshold = 5000;

                if (!arguments.pingTimeout.HasValue)
                    arguments.pingTimeout = 1000;
            }
            catch (Exception exception)
            {
                string message;

                string argumentText = (string.Format("{0} {1}", argument[0], argument[1])).Trim();

                // Exact type check: only IndexOutOfRangeException, from a flag missing its value,
                // gets the generic message.
                if (exception.GetType() == typeof(IndexOutOfRangeException))
                    message = "No value provided, or the value is in the wrong format.";
                
                else                
                    message = exception.Message;
                
                message = string.Format("Argument \"{0}\" error: {1} ", argumentText, message);

                // The original exception is kept as the inner exception, while Main prints only
                // this message, such as: Argument "-l" error: No value provided, or the value is
                // in the wrong format.
                arguments.exception = new Exception(message, exception);
                arguments.result = -1;
            }

            return arguments;
        }
    }

    public class Spawn
    {
        /// <summary>
        /// Runs a program with the given arguments, blocks until it exits and returns true when its
        /// exit code is 0.
        /// </summary>
        public static bool Process(string fileName, string arguments, string workingDirectory = null)
        {
            Process process = new Process();

            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments;

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            // Redirecting the output streams requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;

            // A null working directory keeps the default; an empty one uses the program's own
            // directory.
            if (workingDirectory != null)
                process.StartInfo.WorkingDirectory = (workingDirectory == "" ? Path.GetDirectoryName(fileName) : workingDirectory);

            lock ("Process start lock")
            {
                process.Start();
            }
            // Both redirected streams are read and dropped, so output that fills a pipe cannot
            // block the process before it exits. WaitForExit still waits for the process alone,
            // not for a background child that keeps the pipes open.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            process.WaitForExit();

            // The exit code is read before Close releases the process resources.
            int exitCode = process.ExitCode;
            process.Close();

            return (exitCode == 0);
        }
    }
}
