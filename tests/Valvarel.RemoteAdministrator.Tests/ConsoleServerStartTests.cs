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

            // started again with its connection string in the environment, it reads the database
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
            server = StartProgram(folder, output, connectionString: connection);
            await WaitUntilReachable(client, server, output, "/api/Users/isRegistrationCompleted");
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
    /// Starts a program of a program folder as `dotnet ASSEMBLY` from outside its folder, its
    /// output and errors collected in output; a connection string given is set as CONNECTION_STRING.
    /// </summary>
    internal static Process StartProgram(string folder, StringBuilder output, string assembly = "Valvarel.RemoteAdministrator.dll", string connectionString = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, assembly)}\"")
        {
            WorkingDirectory = Path.GetTempPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (connectionString != null)
            start.Environment["CONNECTION_STRING"] = connectionString;
        var process = Process.Start(start);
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
    /// A new program folder holding both programs, made as the README makes it: the console server
    /// and then the agent service published into one folder (one set of settings files, one
    /// wwwroot), from the build of the configuration and framework these tests are built for.
    /// </summary>
    internal static string ProgramFolder(string prefix)
    {
        var folder = Directory.CreateTempSubdirectory(prefix).FullName;
        Publish("Valvarel.RemoteAdministrator", folder);
        Publish("Valvarel.RemoteAdministrator.AgentService", folder);
        return folder;
    }

    static void Publish(string project, string folder)
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testOutput;
        while (!File.Exists(Path.Combine(root.FullName, "Valvarel.RemoteAdministrator.slnx")))
        {
            root = root.Parent;
        }

        using var publish = Process.Start(new ProcessStartInfo("dotnet",
            $"publish \"{Path.Combine(root.FullName, project)}\" --no-build -c {testOutput.Parent.Name} -f {testOutput.Name} -o \"{folder}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        var output = publish.StandardOutput.ReadToEndAsync();
        var errors = publish.StandardError.ReadToEnd();
        publish.WaitForExit();
        Assert.True(publish.ExitCode == 0, output.Result + errors);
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
