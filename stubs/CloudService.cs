// Stands in for the vendor's cloud service (AWS) behind CommManager.UploadFilesToAWS and
// sendNewInstallationEMail: a small HTTP server on http://127.0.0.1:<port>/ that answers 200 to
// every request and keeps what it received (the request path and body), in memory and, when a
// folder is given, as a file under that folder at the request's path.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public static class CloudService
{
    public sealed class Request
    {
        public string Method;
        public string Path;
        public byte[] Body;
        public string Text => System.Text.Encoding.UTF8.GetString(Body);
    }

    private static HttpListener listener;
    private static string folder;
    private static readonly List<Request> received = new List<Request>();

    /// <summary>The server's address, "http://127.0.0.1:port/", while it runs.</summary>
    public static string Url { get; private set; }

    /// <summary>Starts the server on the port (0: a free one); returns its address.</summary>
    public static string Start(int port = 0, string storeFolder = null)
    {
        Stop();
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        folder = storeFolder;
        Url = "http://127.0.0.1:" + port + "/";
        listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        HttpListener running = listener;
        new Thread(() => Serve(running)) { IsBackground = true, Name = "CloudService" }.Start();
        System.Console.WriteLine("CloudService: listening on " + Url);
        return Url;
    }

    public static void Stop()
    {
        listener?.Close();
        listener = null;
        Url = null;
        lock (received) received.Clear();
    }

    /// <summary>What it received so far, oldest first.</summary>
    public static List<Request> Received
    {
        get { lock (received) return new List<Request>(received); }
    }

    /// <summary>Waits (real time) until a received request satisfies the condition.</summary>
    public static Request WaitFor(System.Func<Request, bool> condition, int timeoutMs = 5000)
    {
        Request found = null;
        SpinWait.SpinUntil(() => (found = Received.Find(r => condition(r))) != null, timeoutMs);
        return found;
    }

    private static void Serve(HttpListener running)
    {
        while (running.IsListening)
        {
            HttpListenerContext context;
            try { context = running.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (System.ObjectDisposedException) { return; }

            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            Request request = new Request { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Body = body.ToArray() };
            if (folder != null)
            {
                string file = System.IO.Path.Combine(folder, request.Path.TrimStart('/'));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllBytes(file, request.Body);
            }
            lock (received) received.Add(request);
            System.Console.WriteLine("CloudService: " + request.Method + " " + request.Path + " (" + request.Body.Length + " bytes)");

            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }
}
