/*
 * Reads .sub text into an image name and four integer edges, matching each key at the start of any
 * line, ignoring case. Parse throws InvalidDataException when a key is missing, and int.Parse
 * throws when a number does not fit in an int.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SubImagePreviewer;

internal record SubDefinition(string Image, int Left, int Top, int Right, int Bottom)
{
    public static SubDefinition Parse(string text)
    {
        var image = Field(text, "image", quoted: true);
        return new(image, int.Parse(Field(text, "left")), int.Parse(Field(text, "top")),
            int.Parse(Field(text, "right")), int.Parse(Field(text, "bottom")));
    }

    private static string Field(string text, string name, bool quoted = false)
    {
        // A quoted field takes the text between the first pair of double quotes; a number may have
        // a leading minus, so "left  -4" gives "-4". Only the first matching line counts.
        var pattern = quoted ? $"(?im)^\\s*{name}\\s+\"([^\"]+)\"" : $"(?im)^\\s*{name}\\s+(-?\\d+)";
        var match = Regex.Match(text, pattern);
        if (!match.Success)
            throw new InvalidDataException($"The '{name}' field is missing from the file.");
        return match.Groups[1].Value;
    }
}
