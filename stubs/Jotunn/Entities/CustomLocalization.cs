// Stands in for Jotunn's CustomLocalization: a JSON object of "key": "text" pairs for a language
// becomes words of the game's Localization for that language.
using System.Text.Json;

namespace Jotunn.Entities;

public class CustomLocalization
{
    public void AddJsonFile(string language, string fileContent)
    {
        using JsonDocument json = JsonDocument.Parse(fileContent);
        foreach (JsonProperty word in json.RootElement.EnumerateObject())
        {
            Localization.instance.AddWord(language, word.Name, word.Value.GetString());
        }
    }
}
