/*
 * Translates this mode's upgrade descriptions and weapon labels into Spanish when the given or
 * currently selected locale code starts with "es"; otherwise the English text comes back
 * unchanged. UpgradeDescription rewrites the English text through an ordered table of substring
 * replacements, while weapon names go through a fixed switch. Text is the shared two-way chooser,
 * and Validate checks one weapon and one two-line description.
 */
using System;
using UnityEngine.Localization;

namespace GameModeRounds;

/// Bilingual display names for this mode's built-in upgrades. Game mechanics remain English.
internal static class GameModeRoundsText {
    /// <summary>
    /// The entries run top to bottom on the running string, and String.Replace is ordinal and
    /// case-sensitive. Longer phrases must therefore come before the shorter fragments inside them,
    /// such as "More Damage" before " Damage", or " Life Steal" before "Life Steal". Moving a short
    /// entry earlier would split a longer phrase and leave mixed-language text behind.
    /// </summary>
    private static readonly (string English, string Spanish)[] DescriptionReplacements = {
        ("Bullets seek visible targets after Bouncing", "Los proyectiles buscan objetivos visibles después de rebotar"),
        ("Bullets smoothly seek enemies", "Los proyectiles persiguen suavemente a los enemigos"),
        ("Dealing Damage reloads your Weapon", "Infligir daño recarga tu arma"),
        ("Damage dealt to you is spread over time", "El daño que recibes se reparte con el tiempo"),
        ("Temporarily gain massive Health after dealing Damage", "Obtén temporalmente muchísima salud tras infligir daño"),
        ("Move faster towards visible enemies", "Muévete más rápido hacia enemigos visibles"),
        ("Move faster after dealing Damage", "Muévete más rápido tras infligir daño"),
        ("Bullets gain Damage after Bouncing", "Los proyectiles ganan daño después de rebotar"),
        ("Bullets gain Damage while travelling", "Los proyectiles ganan daño mientras viajan"),
        ("Bullets strongly push targets", "Los proyectiles empujan con fuerza a los objetivos"),
        ("Bullets greatly slow enemies", "Los proyectiles ralentizan mucho a los enemigos"),
        ("Bullets deal Damage over time", "Los proyectiles infligen daño con el tiempo"),
        ("Fire multiple Bullets in sequence", "Dispara varios proyectiles en secuencia"),
        ("Fire many Bullets at once", "Dispara muchos proyectiles a la vez"),
        ("Steal Health from nearby enemies", "Roba salud a los enemigos cercanos"),
        ("Steal Health from Damage", "Roba salud con el daño infligido"),
        ("Bouncing Bullets lose Speed", "Los proyectiles rebotadores pierden velocidad"),
        ("A shotgun-like spread", "Dispersión similar a una escopeta"),
        ("Massive Health while nearly unharmed", "Muchísima salud mientras estés casi ileso"),
        ("Damage received over ", "Daño recibido durante "),
        ("Damage dealt over ", "Daño infligido durante "),
        (" after dealing Damage", " tras infligir daño"),
        (" Health while above ", " de salud mientras esté por encima del "),
        (" Health for ", " de salud durante "),
        (" Movement Speed for ", " de velocidad de movimiento durante "),
        (" Stuns lasting ", " aturdimientos de "),
        ("Steal ", "Roba "),
        (" Health/s within ", " de salud/s en un radio de "),
        ("A huge amount of Attack Speed", "Muchísima velocidad de ataque"),
        ("A lot lower Damage", "Mucho menos daño"),
        ("Extremely fast Bullets", "Proyectiles extremadamente rápidos"),
        ("Faster and stronger Bullets", "Proyectiles más rápidos y potentes"),
        ("Much bigger Bullets", "Proyectiles mucho más grandes"),
        ("Much faster Bullets", "Proyectiles mucho más rápidos"),
        ("Much faster Reload", "Recarga mucho más rápida"),
        ("Much lower Attack Speed", "Velocidad de ataque mucho menor"),
        ("Much lower Damage", "Mucho menos daño"),
        ("Much more Damage", "Mucho más daño"),
        ("Much more Health", "Mucha más salud"),
        ("Much less Health", "Mucha menos salud"),
        ("Slightly lower Damage", "Daño ligeramente menor"),
        ("Lower Attack Speed", "Menor velocidad de ataque"),
        ("Lower Damage", "Menos daño"),
        ("Slower Bullets", "Proyectiles más lentos"),
        ("Faster Attack Speed", "Mayor velocidad de ataque"),
        ("Faster Reload", "Recarga más rápida"),
        ("More Health and Damage", "Más salud y daño"),
        ("More Damage", "Más daño"),
        ("More Health", "Más salud"),
        ("More Ammo", "Más munición"),
        ("Less Ammo", "Menos munición"),
        ("Slow nearby enemies", "Ralentiza a los enemigos cercanos"),
        ("Bouncing Bullets", "Proyectiles rebotadores"),
        ("Many Bullet Bounces", "Muchos rebotes"),
        (" Life Steal", " de robo de vida"),
        ("Life Steal", "Robo de vida"),
        (" Projectile Speed", " de velocidad de proyectil"),
        (" Projectile Size", " de tamaño de proyectil"),
        (" Projectile Force", " de fuerza de proyectil"),
        (" Reload Speed", " de velocidad de recarga"),
        (" Reload Time", " de tiempo de recarga"),
        (" Attack Speed", " de velocidad de ataque"),
        (" Damage per second", " de daño por segundo"),
        (" Damage per Bounce", " de daño por rebote"),
        (" Speed per Bounce", " de velocidad por rebote"),
        (" nearby Enemy Movement", " de movimiento de enemigos cercanos"),
        (" Chase Movement", " de movimiento de persecución"),
        ("Sequential Bullets", "proyectiles consecutivos"),
        ("Bullet Bounces", "rebotes de proyectil"),
        ("Bullet Bounce", "rebote de proyectil"),
        ("Bullets stun repeatedly", "Los proyectiles aturden repetidamente"),
        (" Bullets", " proyectiles"),
        (" Ammo", " de munición"),
        (" Damage", " de daño"),
        (" Health", " de salud"),
        (" Spread", " de dispersión")
    };

    /// <summary>
    /// The passed code wins when given; otherwise the selected locale's code is used, and a missing
    /// locale yields null and so false. The prefix test ignores case, so "es", "es-MX" and "ES-419"
    /// all count as Spanish.
    /// </summary>
    internal static bool IsSpanish(string localeCode = null) =>
        (localeCode ?? UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code)
            ?.StartsWith("es", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Both strings must be supplied even when only English is expected. Passing a locale code
    /// overrides the selected locale, as Validate does with "es-MX".
    /// </summary>
    internal static string Text(string english, string spanish, string localeCode = null) =>
        IsSpanish(localeCode) ? spanish : english;

    /// <summary>
    /// For non-Spanish locales the input comes back untouched, including null, so callers can pass
    /// every description through.
    /// </summary>
    internal static string UpgradeDescription(string description, string localeCode = null) {
        if (!IsSpanish(localeCode)) {
            return description;
        }

        // Each entry replaces every occurrence before the next entry runs. In Spanish, a null
        // description throws at the first Replace.
        foreach (var replacement in DescriptionReplacements) {
            description = description.Replace(replacement.Item1, replacement.Item2);
        }
        return description;
    }

    /// Localizes the mode-owned weapon category labels.
    internal static string WeaponName(string name, string localeCode = null) =>
        name switch {
            "Pistol" => Text(name, "Pistola", localeCode),
            "Shotgun" => Text(name, "Escopeta", localeCode),
            "Assault Rifle" => Text(name, "Rifle de asalto", localeCode),
            "SMG" => Text(name, "Subfusil", localeCode),
            "Sniper" => Text(name, "Francotirador", localeCode),
            "Knife" => Text(name, "Cuchillo", localeCode),
            "Knuckles" => Text(name, "Nudillos", localeCode),
            _ => name
        };

    internal static void Validate() {
        // In the sample, " Reload Time" is replaced when the table reaches it, and later " Damage"
        // turns "% Damage" into "% de daño". No earlier entry matches either line, so the table
        // order is what makes the expected string come out.
        if (WeaponName("Assault Rifle", "es-MX") != "Rifle de asalto"
            || UpgradeDescription("+100% Damage\n+0.25s Reload Time", "es-MX")
            != "+100% de daño\n+0.25s de tiempo de recarga") {
            throw new InvalidOperationException("GameMode: Rounds localization validation failed.");
        }
    }
}
