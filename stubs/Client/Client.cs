/*
 * Stand-in for a COM client of the server; it is not part of the product. It starts the server in
 * this process through the server assembly's entry point, creates "creator" or "extractor" by class
 * ID through CoCreateInstance, and hands EventsInterface a native sink whose vtable holds
 * OnError, OnFinished, OnProgress and OnWarning, each printing its event. Then it runs the script
 * file, one line at a time: "Name = value" sets a property, "Name(arg, ...)" calls a method, with
 * "text" or 'text', numbers, enum names, null, and globe for the globe stand-in; optional
 * arguments may be left out. "StartGlobe(height, slopeX, slopeY)" starts the globe stand-in and registers it as the
 * active SGWorld object. After BeginCreation or BeginExtraction it waits for OnFinished before the
 * next line, unless that line is RequestAbort or another Begin call, and before the end. At the end
 * it releases the object and waits for the server to exit.
 *
 * Run: Client.exe creator|extractor SCRIPT
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public static class Client
    {
        static readonly ManualResetEvent Finished = new ManualResetEvent(false);
        static Delegate[] Sink;
        static SGWorld Globe;

        static void OnError(IntPtr self, string text) { Console.WriteLine("OnError: " + text); }
        static void OnFinished(IntPtr self) { Console.WriteLine("OnFinished"); Finished.Set(); }
        static void OnProgress(IntPtr self, double progress) { Console.WriteLine("OnProgress: " + progress); }
        static void OnWarning(IntPtr self, string text) { Console.WriteLine("OnWarning: " + text); }

        /// <summary>
        /// Mono hands back the delegate behind a function pointer that it made, so the sink's
        /// delegates are of the types that the server's events class reads its vtable as.
        /// </summary>
        static Delegate Event(Type events, string type, string method)
        {
            return Delegate.CreateDelegate(events.GetNestedType(type, BindingFlags.NonPublic), typeof(Client).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static));
        }

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr ppv);

        public static int Main(string[] args)
        {
            var server = new Thread(() => Assembly.Load("3DML").EntryPoint.Invoke(null, new object[] { new string[0] }));
            server.Start();
            // The object lives on a thread of its own, so that no stale slot of this stack keeps it
            // alive once it is released.
            var script = new Thread(() =>
            {
                var clsid = new Guid(args[0] == "creator" ? "0951E2A2-0D43-4A6D-BD90-3B6FB41DEE60" : "F03EA3D4-BA6E-4B62-9F6F-964CCBD5377B");
                var iid = new Guid("00000000-0000-0000-C000-000000000046");
                IntPtr unknown;
                while (CoCreateInstance(ref clsid, IntPtr.Zero, 4, ref iid, out unknown) != 0)
                    Thread.Sleep(100);
                Run(unknown, File.ReadAllLines(args[1]));
                Marshal.Release(unknown);
            });
            script.Start();
            script.Join();
            Console.WriteLine("Released the object; waiting for the server to exit");
            while (server.IsAlive)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                server.Join(500);
            }
            Console.WriteLine("Server exited");
            return 0;
        }

        static void Run(IntPtr unknown, string[] script)
        {
            var target = Marshal.GetObjectForIUnknown(unknown);
            var events = target.GetType().Assembly.GetType(target.GetType().FullName + "Events");
            Sink = new[] { Event(events, "OnErrorDelegate", "OnError"), Event(events, "OnFinishDelegate", "OnFinished"),
                Event(events, "OnProgressDelegate", "OnProgress"), Event(events, "OnErrorDelegate", "OnWarning") };
            var vtable = Marshal.AllocHGlobal(IntPtr.Size * Sink.Length);
            for (int i = 0; i < Sink.Length; i++)
                Marshal.WriteIntPtr(vtable, IntPtr.Size * i, Marshal.GetFunctionPointerForDelegate(Sink[i]));
            var sink = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(sink, vtable);
            target.GetType().GetProperty("EventsInterface").SetValue(target, sink.ToInt64());

            var running = false;
            foreach (var line in script.Where(l => l.Trim().Length > 0).Concat(new[] { "" }))
            {
                if (running && !Regex.IsMatch(line, @"^\s*(RequestAbort|Begin)"))
                {
                    Finished.WaitOne();
                    running = false;
                }
                if (line == "")
                    break;
                Console.WriteLine("> " + line.Trim());
                var assignment = Regex.Match(line, @"^\s*(\w+)\s*=\s*(.*?)\s*$");
                var call = Regex.Match(line, @"^\s*(\w+)\s*\((.*)\)\s*$");
                try
                {
                    if (assignment.Success)
                    {
                        var property = target.GetType().GetProperty(assignment.Groups[1].Value);
                        property.SetValue(target, Convert(assignment.Groups[2].Value, property.PropertyType));
                        continue;
                    }
                    var name = call.Groups[1].Value;
                    var values = Regex.Matches(call.Groups[2].Value, "'[^']*'|\"[^\"]*\"|[^,\\s][^,]*").Cast<Match>().Select(m => m.Value.Trim()).ToArray();
                    if (name == "StartGlobe")
                    {
                        Globe = new SGWorld(double.Parse(values[0]), double.Parse(values[1]), double.Parse(values[2]));
                        Globe.Register();
                        continue;
                    }
                    var method = target.GetType().GetMethod(name);
                    var parameters = method.GetParameters();
                    var arguments = parameters.Select((p, i) => i < values.Length ? Convert(values[i], p.ParameterType) : p.DefaultValue).ToArray();
                    if (!running)
                        Finished.Reset();
                    var result = method.Invoke(target, arguments);
                    if (method.ReturnType != typeof(void))
                        Console.WriteLine("= " + result);
                    running |= name.StartsWith("Begin");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                }
            }
        }

        static object Convert(string value, Type type)
        {
            if (value == "null")
                return null;
            if (value == "globe")
                return Globe;
            if (value.StartsWith("\"") || value.StartsWith("'"))
                value = value.Substring(1, value.Length - 2);
            int number;
            if (type == typeof(object))
                return int.TryParse(value, out number) ? (object)number : value;
            if (type == typeof(object[]))
                return new object[] { value };
            if (type.IsEnum)
                return Enum.Parse(type, value);
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
