// Part of the Master stand-in: IDP processes and templates that read the lines of the text file
// they are sent, and keep the results of processes by id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Master;

public class Idp
{
    private readonly HashSet<string> _names;

    public Idp(IEnumerable<string> names)
    {
        _names = names.ToHashSet();
    }

    public ConcurrentDictionary<string, string> Results { get; } = new();

    /// <summary>
    /// The result of the process or template as JSON, or null when the name is unknown.
    /// </summary>
    public async Task<string> ReadAsync(string name, HttpRequest request)
    {
        if (!_names.Contains(name))
            return null;

        var file = (await request.ReadFormAsync()).Files["file"];
        using var reader = new StreamReader(file.OpenReadStream());
        string text = await reader.ReadToEndAsync();

        return JsonSerializer.Serialize(new { Name = name, file.FileName, Size = file.Length, Lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) });
    }

    public string Keep(string result)
    {
        string id = Guid.NewGuid().ToString("N");
        Results[id] = result;
        return id;
    }

    public IResult Unknown(string kind, string name)
    {
        return Microsoft.AspNetCore.Http.Results.Text($"Unknown IDP {kind} '{name}'\r\nKnown: {string.Join(", ", _names)}", statusCode: StatusCodes.Status404NotFound);
    }
}
