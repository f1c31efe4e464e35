using UnityEngine;

namespace LeastCount.View;

/// <summary>Each bot's colour and epithet, by name.</summary>
public static class BotStyle
{
    // Colours and epithets: plain values fitting each bot's table deal.
    public static Color Color(string botName) => botName switch
    {
        "Abel" => new Color(0.5f, 0.72f, 1f),
        "Balthazar" => new Color(0.95f, 0.76f, 0.35f),
        "Cain" => new Color(0.92f, 0.32f, 0.3f),
        "Damian" => new Color(0.72f, 0.46f, 0.96f),
        _ => UnityEngine.Color.white,
    };

    /// <summary>The bot's colour as a rich-text value, with its '#'.</summary>
    public static string Hex(string botName) => "#" + ColorUtility.ToHtmlStringRGB(Color(botName));

    /// <summary>
    /// Unknown names get an empty epithet, just as Color falls back to white.
    /// </summary>
    public static string Epithet(string botName) => botName switch
    {
        "Abel" => "the Fair",
        "Balthazar" => "the Even-Handed",
        "Cain" => "the Bloodletter",
        "Damian" => "the Tempter",
        _ => "",
    };
}
