using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace PremierCalrotiaAPI.Tests;

/// <summary>
/// Starts one of the programs from its own Main, built with the I2C stand-in, and keeps the
/// stand-in's "i2c ..." lines that it prints.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    readonly Process process;
    readonly List<string> writes = new List<string>();
    readonly HttpClient client = new HttpClient();

    public ProgramRun(string project, params (string Name, string Value)[] environment)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PremierCalrotiaAPI.slnx")))
        {
            root = Path.GetDirectoryName(root);
        }

        var start = new ProcessStartInfo("dotnet", $"run --project {project} --property:UseStubs=true")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
        };
        foreach (var (name, value) in environment)
        {
            start.Environment[name] = value;
        }

        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, line) =>
        {
            if (line.Data != null && line.Data.StartsWith("i2c "))
            {
                lock (writes) writes.Add(line.Data);
            }
        };
        process.Start();
        process.BeginOutputReadLine();
    }

    /// <summary>The stand-in's writes so far, after waiting up to two seconds for at least <paramref name="count"/>.</summary>
    public string[] Writes(int count = 0)
    {
        for (int i = 0; i < 20 && Snapshot().Length < count; i++)
        {
            Thread.Sleep(100);
        }

        return Snapshot();
    }

    string[] Snapshot()
    {
        lock (writes) return writes.ToArray();
    }

    /// <summary>Sends a request, trying again while the program is still building and starting.</summary>
    public HttpResponseMessage Send(HttpMethod method, string url, string body)
    {
        for (var deadline = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
        {
            try
            {
                return client.Send(new HttpRequestMessage(method, url) { Content = body == null ? null : new StringContent(body) });
            }
            catch (HttpRequestException) when (DateTime.Now < deadline && !process.HasExited)
            {
            }
        }
    }

    public void Dispose()
    {
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        client.Dispose();
    }
}
