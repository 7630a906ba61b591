/*
 * Client for the licensing and update server, with one HttpClient shared by every call. Each
 * method sends a single request to a route built from its arguments and treats 200 OK as success.
 * Every exception is swallowed, so callers only ever see false, an empty string or null on
 * failure. Activate and Check also store the returned end-date text in Singleton.EndDate, and
 * Activate shows a message box when the reply is 400.
 */
using WatermarkDesktop.ViewModels;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ImageMagick;
using MsBox.Avalonia;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.Models;


public static class WatermarkWorker
{
    private const string BaseAddress = "https://licensing.example/api/";
    /// <summary>
    /// The property can be set, and every method reads it afresh on each call, so a replacement
    /// client takes effect for all later requests.
    /// </summary>
    public static HttpClient HttpClient { get; set; } = ConfigureHttpClient();

    public static HttpClient ConfigureHttpClient()
    {
        // Pooled connections are kept for at most five minutes, and an attempt to connect is
        // abandoned after five seconds; redirects, cookies and proxies are all switched off.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
            UseCookies = false,
            MaxConnectionsPerServer = 100,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            AllowAutoRedirect = false,
            UseProxy = false
        });
        client.BaseAddress = new Uri(BaseAddress);
        // The setting WATERMARKDESKTOP_API points the client at another server (the stand-in in stubs/).
        if (Environment.GetEnvironmentVariable("WATERMARKDESKTOP_API") is string api) client.BaseAddress = new Uri(api);
        // This 15-second limit covers the whole request, on top of the 5-second connect limit set
        // on the handler.
        client.Timeout = TimeSpan.FromSeconds(15);
        client.DefaultRequestVersion = HttpVersion.Version20;
        // Requests ask for HTTP/2 but fall back to HTTP/1.1 when the server does not offer it.
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // With Expect: 100-continue switched off, request bodies are sent at once instead of
        // waiting for an interim reply.
        client.DefaultRequestHeaders.ExpectContinue = false;
        return client;
    }

    public static async Task<bool> SendCode(string email)
    {
        try
        {
            // The request has no body; the email travels only in the path.
            var response = await HttpClient.PostAsync($"activation/send-code/{email}", null);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }
        }
        catch { }
        return false;
    }

    public static async Task<bool> Restore(string email)
    {
        try
        {
            // Only the status code is checked; the body of the reply is never read.
            var response = await HttpClient.GetAsync($"activation/get-activations/{email}");
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }
        }
        catch { }
        return false;
    }

    public static async Task<bool> VerifyEmail(string email, string code)
    {
        try
        {
            var response = await HttpClient.PostAsync($"activation/verify/{email}/{code}", null);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A 200 reply alone is not enough: the body must also be the JSON value true for
                // verification to succeed.
                return (await response.Content.ReadFromJsonAsync<bool>())!;
            }
        }
        catch { }
        return false;
    }

    public static async Task<string> Pay(string email, string role)
    {
        try
        {
            var response = await HttpClient.GetAsync($"activation/pay/{email}/{role}");
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The reply must be a JSON object with a string "url" property; a missing property
                // throws, is caught, and gives an empty string.
                return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("url").GetString() ?? string.Empty;
            }
        }
        catch { }
        return string.Empty;
    }

    public static async Task<bool> Activate(string key, string mac)
    {
        try
        {
            var response = await HttpClient.GetAsync($"activation/activate/{key}/{mac}");
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The reply body is appended exactly as received, so the text shown is whatever
                // the server sends.
                Singleton.EndDate = "Activation ends on " + await response.Content.ReadAsStringAsync();
                return true;
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {

                var msg = await response.Content.ReadAsStringAsync();
                // A body shorter than 80 characters is shown as the date when the key becomes
                // usable; a longer one is reported as an invalid key.
                if(msg.Length < 80)
                {
                    var box3 = MessageBoxManager.GetMessageBoxStandard("Error", "Activation with this key will be available on " + msg);
                    await box3.ShowAsync();
                }
                else
                {
                    var box3 = MessageBoxManager.GetMessageBoxStandard("Error", "Activation key is invalid");
                    await box3.ShowAsync();
                }
            }
        }
        catch { }
        // After a 400 the dialog has already been shown, yet the method still returns false.
        return false;
    }

    public static async Task<UpdateInfo?> GetLatestVersion()
    {
        try
        {
            var response = await HttpClient.GetAsync($"version/latest");
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The ! operator only silences a compiler warning, so a JSON body of null still
                // comes back as null.
                return (await response.Content.ReadFromJsonAsync<UpdateInfo>())!;
            }
        }
        catch { }
        return null;
    }

    public static async Task<bool> Check(string mac)
    {
        try
        {
            var response = await HttpClient.GetAsync($"activation/check/{mac}");
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The end date is refreshed the same way as in Activate, here from the mac alone.
                Singleton.EndDate = "Activation ends on " + await response.Content.ReadAsStringAsync();
                return true;
            }
        }
        catch { }
        return false;
    }
}
