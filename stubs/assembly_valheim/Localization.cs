// Stand-in of the game's Localization ("$key" tokens in a text replaced by the current language's words), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex Word = new Regex(@"\$[A-Za-z0-9_]+");

    /// <summary>The English words of the keys the game's texts here carry (the game spells armour the British way).</summary>
    public Localization()
    {
        foreach (var w in new[] { "hud_crafting=Crafting", "item_weight=Weight", "item_quality=Quality", "item_durability=Durability", "item_armor=Armour",
            "item_blockarmor=Block armour", "item_food_health=Health", "item_food_stamina=Stamina", "item_food_duration=Duration",
            "piece_container_empty=Empty", "piece_container_open=Open", "KEY_Use=E", "piece_fermenter_ready=Ready", "piece_fermenter_fermenting=Fermenting",
            "piece_plant_healthy=Healthy", "piece_plant_ready=Ready", "msg_repaired=Repaired", "inventory_slash=Slash", "biome_meadows=Meadows" })
            AddWord(w.Substring(0, w.IndexOf('=')), w.Substring(w.IndexOf('=') + 1));
    }

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Every $token in the text becomes its translation; unknown ones keep their key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text) => text == null ? null : Word.Replace(text, m => Translate(m.Value.Substring(1)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";
}
