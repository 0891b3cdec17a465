// DRABETRO engine stand-in, not the product's code: a loopback JSON-RPC server at /rpc that answers
// only the render.storage.* methods the host's NativeRenderFiles calls, for one signed-in account
// binding and one open project. Saved renders are files in a folder it is given, one folder per
// record or asset id holding a file per variant, for example <renders>/<id>/beauty.png; exports
// copy their bytes. Every request must carry the token of the app URL in X-DRABETRO-Token.
//   mono DRABETRO.Engine.exe RENDERS ACCOUNT-BINDING PROJECT-ID [PORT]   prints the app URL
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class EngineStandIn : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
    private readonly string renders;
    private readonly string accountBinding;
    private readonly string projectID;
    private readonly string token = Guid.NewGuid().ToString("N");
    private string outputFolder = "";

    public Uri AppURL { get; private set; }

    public EngineStandIn(string renders, string accountBinding, string projectID, int port)
    {
        this.renders = Path.GetFullPath(renders);
        this.accountBinding = accountBinding;
        this.projectID = projectID;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        AppURL = new Uri("http://127.0.0.1:" + port + "/#" + token);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (var engine = new EngineStandIn(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 0))
        {
            Console.WriteLine(engine.AppURL);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/rpc")
            response.StatusCode = 404;
        else if (context.Request.Headers["X-DRABETRO-Token"] != token)
            response.StatusCode = 401;
        else
        {
            Dictionary<string, object> request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = serializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            var reply = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", request["id"] } };
            try { reply["result"] = Call((string)request["method"], (Dictionary<string, object>)request["params"]); }
            catch (InvalidOperationException ex) { reply["error"] = new Dictionary<string, object> { { "code", -32000 }, { "message", ex.Message } }; }
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(reply));
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
        response.Close();
    }

    private Dictionary<string, object> Call(string method, Dictionary<string, object> parameters)
    {
        if (method == "render.storage.outputFolder")
            return new Dictionary<string, object> { { "accountBinding", accountBinding }, { "projectID", projectID }, { "outputFolder", outputFolder } };
        if (Text(parameters, "accountBinding") != accountBinding || Text(parameters, "projectID") != projectID)
            throw new InvalidOperationException("This render belongs to another account or project.");
        switch (method)
        {
            case "render.storage.setOutputFolderNative":
                if (!Directory.Exists(Text(parameters, "destinationPath"))) throw new InvalidOperationException("The output folder does not exist.");
                outputFolder = Text(parameters, "destinationPath");
                return new Dictionary<string, object> { { "outputFolder", outputFolder } };
            case "render.storage.nativeFile":
            case "render.storage.projectAssetNativeFile":
                return Receipt(Artifact(method, parameters));
            case "render.storage.exportNative":
            case "render.storage.projectAssetExportNative":
                string source = Artifact(method, parameters), destination = Text(parameters, "destinationPath");
                File.Copy(source, destination, true);
                var receipt = Receipt(source);
                receipt["saved"] = true;
                receipt["destinationPath"] = destination;
                return receipt;
            default:
                throw new InvalidOperationException("Unknown method " + method + ".");
        }
    }

    private string Artifact(string method, Dictionary<string, object> parameters)
    {
        string id = Text(parameters, method.StartsWith("render.storage.projectAsset", StringComparison.Ordinal) ? "assetId" : "id");
        string folder = Path.Combine(renders, id);
        string[] files = id.Length > 0 && id.IndexOfAny(new[] { '/', '\\', '.' }) < 0 && Directory.Exists(folder)
            ? Directory.GetFiles(folder, Text(parameters, "variant") + ".*") : new string[0];
        if (files.Length != 1) throw new InvalidOperationException("No saved render " + id + " has a " + Text(parameters, "variant") + " artifact.");
        return files[0];
    }

    private static Dictionary<string, object> Receipt(string path)
    {
        return new Dictionary<string, object> { { "filename", Path.GetFileName(path) }, { "path", path }, { "bytes", new FileInfo(path).Length } };
    }

    private static string Text(Dictionary<string, object> values, string key)
    {
        object value;
        return values.TryGetValue(key, out value) ? value as string ?? "" : "";
    }

    public void Dispose()
    {
        listener.Close();
    }
}
