// Stand-in for the relay's REST API (PrireDorHost), the maker's own server: the endpoints that
// the installer's PublishCFD calls, doing their work on this machine's files.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PrireDor.Utilities;

// Settings come from the appsettings.json beside the program, whatever the current folder.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var tokens = new ConcurrentDictionary<string, bool>();
bool isWindows = new SharedUtilities().GetPlatform() == OSPlatform.Windows;
string publicKey = app.Configuration["Jwt:PublicKey"] ?? "";
string cxAppPath = app.Configuration["3CX:CXAppPath"] ?? "";
string cfdRootPath = cxAppPath + "/CallFlowApps/";
string uploadPath = (isWindows ? SharedUtilities.WIN_RELAY_ROOT_PATH : SharedUtilities.LINUX_RELAY_ROOT_PATH) + "/Upload";

// Every endpoint but GetToken needs a token that GetToken issued.
app.Use(async (context, next) =>
{
    string auth = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path.StartsWithSegments("/api/GetToken")
        || (auth.StartsWith("Bearer ") && tokens.ContainsKey(auth.Substring("Bearer ".Length))))
    {
        await next();
    }
    else
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
});

app.MapPost("/api/GetToken", async (HttpRequest request) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    string? key = null;
    try { key = (string?)JObject.Parse(body)["PublicKey"]; } catch (Exception) { }
    if (string.IsNullOrEmpty(key) || key != publicKey)
    {
        return Results.Unauthorized();
    }
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    return Results.Json(token);
});

app.MapGet("/api/GetServerOperatingSystem", () => Results.Json(isWindows ? "WINDOWS" : "LINUX"));
app.MapGet("/api/GetCFDVoiceAppRootPath", () => Results.Json(cfdRootPath));
app.MapGet("/api/Get3cxBinPath", () => Results.Json(cxAppPath + "/Bin"));
app.MapGet("/api/GetPromptsPath", () => Results.Json(cxAppPath + "/Prompts"));

app.MapPost("/api/UploadFile", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string destinationPath = form["destinationPath"].ToString();
    var file = form.Files.GetFile("files");
    string? folder = Path.GetDirectoryName(destinationPath);
    if (file == null || string.IsNullOrEmpty(folder))
    {
        return Results.Json(false);
    }
    if (!Directory.Exists(folder))
    {
        if (form["createPath"] != "true") return Results.Json(false);
        Directory.CreateDirectory(folder);
    }
    if (File.Exists(destinationPath) && form["overwriteFile"] != "true")
    {
        return Results.Json(false);
    }
    using (var stream = File.Create(destinationPath))
    {
        await file.CopyToAsync(stream);
    }
    return Results.Json(true);
});

app.MapGet("/api/GUIInstallerCFDPublish/{name}", (string name) =>
{
    string? package = Directory.Exists(uploadPath)
        ? Directory.GetFiles(uploadPath).FirstOrDefault(f => Path.GetFileName(f).StartsWith(name))
        : null;
    if (package == null) return Results.Json(false);
    try
    {
        ZipFile.ExtractToDirectory(package, Path.Combine(cfdRootPath, Path.GetFileNameWithoutExtension(package)), true);
    }
    catch (InvalidDataException)
    {
        return Results.Json(false);
    }
    return Results.Json(true);
});

// The parameters are the installer's single-quoted object, their paths Base64 (which may hold '/').
app.MapGet("/api/SetLinuxFolderPermissions/{**parameters}", (string parameters) =>
{
    var list = JObject.Parse(parameters);
    var chmod = new ProcessStartInfo("/bin/bash")
    {
        WorkingDirectory = FromBase64((string?)list["folderPath"]),
        UseShellExecute = false
    };
    chmod.ArgumentList.Add("-c");
    chmod.ArgumentList.Add("chmod " + FromBase64((string?)list["permissions"]));
    try
    {
        using var process = Process.Start(chmod)!;
        process.WaitForExit();
        return Results.Json(process.ExitCode == 0);
    }
    catch (Exception)
    {
        return Results.Json(false);
    }
});

app.MapGet("/api/DirectoryExists/{**parameters}", (string parameters) =>
{
    var list = JObject.Parse(parameters);
    string directoryPath = FromBase64((string?)list["directoryPath"]);
    if ((string?)list["createIfNotExists"] == "true") Directory.CreateDirectory(directoryPath);
    return Results.Json(Directory.Exists(directoryPath));
});

app.Run();

static string FromBase64(string? value) => Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
