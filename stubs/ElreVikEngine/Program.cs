// Stand-in for the nesting engine, app/engine/ElreVikEngine.exe: the real engine is another program, a
// local server that serves the Dot Apart Nest interface, and cannot be had here. This one serves one small
// page on 127.0.0.1 at a free port and tells the launcher where through the ready file it names.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElreVikEngine {
    static class Program {
        const string Page = "<!DOCTYPE html><html class=\"startup-pending-232\"><head><title>Dot Apart Nest</title></head>"
            + "<body>Dot Apart Nest interface (engine stand-in)</body></html>";

        static int Main() {
            string readyFile = Environment.GetEnvironmentVariable("CONTOURNEST_READY_FILE");
            if (String.IsNullOrEmpty(readyFile)) {
                Console.Error.WriteLine("CONTOURNEST_READY_FILE is not set: the launcher names the ready file to write.");
                return 2;
            }
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            // Written whole under another name first, so that the launcher never reads half of it.
            string temporary = readyFile + ".tmp";
            File.WriteAllText(temporary, "{\"url\": \"" + url + "\", \"pid\": " + Process.GetCurrentProcess().Id + "}");
            File.Move(temporary, readyFile);

            byte[] page = Encoding.UTF8.GetBytes(Page);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }
    }
}
