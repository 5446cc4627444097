using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The console server started as the README starts it (Program with no flag), from the program
/// folder it shares with the agent service, whose shipped settings point at a fresh database of its
/// own and a free port.
/// </summary>
public class ConsoleServerStartTests
{
    [Fact]
    public async Task StartedServerIsReachableAndServesTheSwaggerDocumentItsUiLoads()
    {
        using var database = new TestDatabase("start_test");
        var connection = database.Connection;
        var folder = ProgramFolder("console-server-");
        var output = new StringBuilder();
        Process server = null;
        try
        {
            var url = $"http://127.0.0.1:{TestDatabase.FreePort()}";
            var settings = Edit(folder, "appsettings.json", s => s["ConnectionStrings"]["DefaultConnection"] = connection);
            Edit(folder, "appsettingsRemote.json", s => s["Valvarel"]["Urls"] = new JArray(url));

            server = StartProgram(folder, output);

            using var client = new HttpClient { BaseAddress = new Uri(url) };
            Assert.Equal("true", await WaitUntilReachable(client, server, output));

            // The UI's JSON path is where the document is served.
            var ui = await client.GetStringAsync("/docs/index.js");
            var documentPath = Regex.Match(ui, "\"urls\":\\[\\{\"url\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal("/chomarapi/v1/cmraapi.json", documentPath);
            var document = JObject.Parse(await client.GetStringAsync(documentPath));
            Assert.Equal("2.0", (string)document["swagger"]);
            Assert.Equal("LansaRa Security Center API", (string)document["info"]["title"]);

            // The start stored the connection string encrypted and kept the other settings.
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(folder, "appsettings.json")));
            Assert.NotEqual(connection, (string)stored["ConnectionStrings"]["DefaultConnection"]);
            Assert.Equal((string)settings["Valvarel"]["UpdateUrl"], (string)stored["Valvarel"]["UpdateUrl"]);
        }
        finally
        {
            if (server != null)
            {
                server.Kill(entireProcessTree: true);
                server.WaitForExit();
            }
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Starts a program's copied build output as `dotnet ASSEMBLY` from outside its folder, its
    /// output and errors collected in output.
    /// </summary>
    internal static Process StartProgram(string folder, StringBuilder output, string assembly = "Valvarel.RemoteAdministrator.dll")
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, assembly)}\"")
        {
            WorkingDirectory = Path.GetTempPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    internal static async Task<string> WaitUntilReachable(HttpClient client, Process server, StringBuilder output,
        string path = "/api/Reachability/V1/check")
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline && !server.HasExited)
        {
            try
            {
                using var response = await client.GetAsync(path);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }

        lock (output)
        {
            Assert.Fail($"The server did not answer {path}:\n" + output);
        }
        return null;
    }

    /// <summary>
    /// A program's own build output (the console server's unless told), of the configuration and
    /// framework these tests are built for.
    /// </summary>
    internal static string BuildOutput(string project = "002_ValvarelRemoteAdministrator", string assembly = "Valvarel.RemoteAdministrator.dll")
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testOutput;
        while (!File.Exists(Path.Combine(root.FullName, "Valvarel.RemoteAdministrator.slnx")))
        {
            root = root.Parent;
        }

        var path = Path.Combine(root.FullName, project, "bin", testOutput.Parent.Name, testOutput.Name);
        Assert.True(File.Exists(Path.Combine(path, assembly)), path);
        return path;
    }

    /// <summary>
    /// A new program folder holding both programs, as the README's two publishes into one folder
    /// make it: the agent service's build output and the console server's, with one set of settings
    /// files and one wwwroot.
    /// </summary>
    internal static string ProgramFolder(string prefix)
    {
        var folder = Directory.CreateTempSubdirectory(prefix).FullName;
        CopyFolder(BuildOutput("006_ValvarelRemoteAdministratorAgent", "Valvarel.RemoteAdministrator.AgentService.dll"), folder);
        CopyFolder(BuildOutput(), folder);
        return folder;
    }

    internal static void CopyFolder(string from, string to)
    {
        foreach (var directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
        }
    }

    internal static JObject Edit(string folder, string file, Action<JObject> change)
    {
        var path = Path.Combine(folder, file);
        var json = JObject.Parse(File.ReadAllText(path));
        change(json);
        File.WriteAllText(path, json.ToString());
        return json;
    }
}
