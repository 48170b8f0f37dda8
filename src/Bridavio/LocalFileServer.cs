using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Serves one file to the first non-OPTIONS request, then shuts the listener down.
/// </summary>
internal static class LocalFileServer
{
    /// <summary>
    /// Serve a gltf or glb file to any web browser via port 9099.
    /// </summary>
    /// <param name="filePath">Path to file.</param>
    /// <returns>True if file was successfully served.</returns>
    public static bool BeginServe(string filePath, string contentType = "model/gltf-binary", string hostAddress = "http://localhost:9099/", int timeoutMillis = 20000, Action<string> logFn = null)
    {
        // 9090 is showing windows dialog for access to network in corpo laptops

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(hostAddress);

        try
        {
            listener.Start();
        }
        catch (Exception e)
        {
            logFn?.Invoke("Failed to start http listener");
            logFn?.Invoke(e.ToString());
            // The listener is released when Start fails. Returning false lets the caller report
            // that the file can't be served.
            listener?.Abort();
            return false;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        // One deadline covers both waiting for the request and writing the response, counted from
        // this point. With a ServeTimeout of 10000, everything is abandoned 10 s after start.
        cancellationTokenSource.CancelAfter(timeoutMillis);
        var responseCancellationToken = cancellationTokenSource.Token;

        // Runs in the background so the caller can launch the browser right away. A true result
        // only means the listener started.
        Task.Factory.StartNew(() =>
        {
            try
            {
                while (true)
                {
                    // blocking
                    var context = listener.GetContextAsync();
                    context.Wait(responseCancellationToken);
                    var response = context.Result.Response;

                    // Lets a page from another origin fetch the file. It is also sent on OPTIONS
                    // preflight responses.
                    response.AppendHeader("Access-Control-Allow-Origin", "*");
                    logFn?.Invoke($"Received connection request ({context.Result.Request.HttpMethod}).");

                    if (context.Result.Request.HttpMethod == "OPTIONS")
                    {
                        // A preflight gets an empty response, and the loop keeps waiting for the
                        // real request.
                        response.Close();
                    }
                    else
                    {
                        // need to be loaded into memory reading is much faster and we don't have to keep a handle on the file
                        byte[] data = File.ReadAllBytes(filePath);

                        response.ContentType = contentType;
                        response.ContentLength64 = data.Length;
                        response.OutputStream.WriteAsync(data, 0, data.Length).Wait(responseCancellationToken);
                        response.Close();
                        logFn?.Invoke($"Served file of {data.Length} bytes.");
                        // Only the first file request is served; the loop ends after it.
                        break;
                    }
                }

                // delays killing the program for a bit to let the browser load the data
                Task.Delay(1000).Wait();
                logFn?.Invoke("Closing server.");
            }
            catch (Exception e)
            {
                // Wait(token) throws OperationCanceledException once the deadline passes. That is
                // how a timeout reaches this handler.
                if (responseCancellationToken.IsCancellationRequested)
                {
                    logFn?.Invoke($"Timed out after {timeoutMillis/1000d}s while waiting for a connection.");
                }
                else
                {
                    logFn?.Invoke("Error while waiting for listener context");
                    logFn?.Invoke(e.ToString());
                }
            }
            finally
            {
                // The listener is always closed, which frees the port for the next publish.
                listener?.Close();
            }
        }, responseCancellationToken);
        return true;
    }
}
