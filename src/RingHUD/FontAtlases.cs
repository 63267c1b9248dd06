/*
 * Holds fixed pixel sizes for four fonts across two character sets, a short numeric set and a
 * larger letter set. Each font gets a width, height and stroke value per set, and every stroke
 * value is 9.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
  internal static partial class FontAtlases
  {
    /// <summary>
    /// The 14 characters of the numeric set.
    /// </summary>
    public const string Chars = "0123456789/%ms";

    public const int NewRockerWidth = 779;
    public const int NewRockerHeight = 71;
    public const int NewRockerStroke = 9;

    public const int PirataOneWidth = 674;
    public const int PirataOneHeight = 72;
    public const int PirataOneStroke = 9;

    public const int UncialAntiquaWidth = 899;
    public const int UncialAntiquaHeight = 78;
    public const int UncialAntiquaStroke = 9;

    public const int MetamorphousWidth = 889;
    public const int MetamorphousHeight = 88;
    public const int MetamorphousStroke = 9;
    /// <summary>
    /// The 74 characters of the letter set, starting with a space.
    /// </summary>
    public const string Letters = " ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz'-0123456789:/()+.,!%";

    /// <summary>
    /// Letter-set widths run several times the numeric ones, for example 3993 against 779 for New
    /// Rocker.
    /// </summary>
    public const int NewRockerLettersWidth = 3993;
    public const int NewRockerLettersHeight = 94;
    public const int NewRockerLettersStroke = 9;

    public const int PirataOneLettersWidth = 3269;
    public const int PirataOneLettersHeight = 98;
    public const int PirataOneLettersStroke = 9;

    public const int UncialAntiquaLettersWidth = 4056;
    public const int UncialAntiquaLettersHeight = 89;
    public const int UncialAntiquaLettersStroke = 9;

    public const int MetamorphousLettersWidth = 4675;
    public const int MetamorphousLettersHeight = 103;
    public const int MetamorphousLettersStroke = 9;
  }
}
