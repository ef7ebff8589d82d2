namespace ViewIt3D.Core.Licensing;

/// <summary>
/// The licence agreement (German only; the German text is the binding one). The first paragraph is
/// the title, headings start with "§", list items with "–".
/// </summary>
public static class Eula
{
    /// <summary>
    /// Version stored by <see cref="EulaAcceptance"/>; a new version must be accepted again, so change
    /// it whenever the text changes in substance.
    /// </summary>
    public const string Version = "1.0";

    /// <summary>The agreement, one entry per paragraph, in reading order.</summary>
    public static IReadOnlyList<string> Paragraphs { get; } =
    [
        "Lizenzvertrag für VIEW IT 3D",
        "Dieser Vertrag gilt zwischen VellaRel (Hersteller) und Ihnen (Nutzer) für die Software VIEW IT 3D mit allen ihren Teilen. Mit „Annehmen“ stimmen Sie ihm zu; ohne Zustimmung dürfen Sie das Programm nicht nutzen.",
        "§ 1 Nutzungsrecht",
        "Sie dürfen VIEW IT 3D installieren und nutzen, um 3D-Scans, Punktwolken und CAD-Dateien zu öffnen, anzusehen, zu messen, auszuwerten und zu exportieren. Das Recht ist einfach, nicht übertragbar und auf den Umfang dieses Vertrags beschränkt.",
        "§ 2 Testzeitraum",
        "Ohne Lizenzdatei dürfen Sie VIEW IT 3D bis einschließlich 31.12.2026 in vollem Umfang testen. Danach ist es ohne gültige Lizenz nur noch zum Ansehen nutzbar:",
        "– Dateien lassen sich weiter öffnen und ansehen.",
        "– Ausrichten, Analyse, Transformieren und Export sind gesperrt.",
        "§ 3 Lizenzdatei",
        "Eine Lizenz stellt VellaRel als signierte Lizenzdatei für genau einen Rechner aus, bestimmt durch den Maschinen-Code, den das Programm im Fenster „Lizenz“ anzeigt. Auf einem anderen Rechner gilt sie nicht. Ist sie befristet, gilt sie bis einschließlich ihres Enddatums.",
        "§ 4 Einschränkungen",
        "Soweit das Gesetz es nicht zwingend erlaubt, dürfen Sie nicht:",
        "– das Programm verändern, zurückentwickeln oder seine Lizenzprüfung umgehen,",
        "– Lizenzdateien verändern oder an Dritte weitergeben,",
        "– das Programm vermieten, verleihen oder Dritten zur Nutzung überlassen.",
        "§ 5 Daten",
        "Ihre Dateien werden nur auf Ihrem Rechner verarbeitet. Nach einem Absturz kann das Programm einen Absturzbericht als Mail vorbereiten; versendet wird er nur, wenn Sie ihn selbst absenden.",
        "§ 6 Gewährleistung und Haftung",
        "Prüfen Sie Mess- und Analyseergebnisse, bevor Sie sich auf sie stützen. VellaRel haftet unbeschränkt bei Vorsatz, grober Fahrlässigkeit und für Schäden an Leben, Körper oder Gesundheit, im Übrigen nur für die Verletzung wesentlicher Vertragspflichten und begrenzt auf den vorhersehbaren, vertragstypischen Schaden. Die Haftung nach dem Produkthaftungsgesetz bleibt unberührt.",
        "§ 7 Schlussbestimmungen",
        "Es gilt deutsches Recht. Maßgeblich ist allein der deutsche Wortlaut. Ist eine Bestimmung unwirksam, bleiben die übrigen wirksam.",
    ];

    /// <summary>True for a section heading ("§ …").</summary>
    public static bool IsHeading(string text) => text.StartsWith("§ ", StringComparison.Ordinal);
}
