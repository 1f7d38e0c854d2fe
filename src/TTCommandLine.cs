/*
 * Reads the process's command-line tokens into a ParseResult, then pushes that result into
 * TTGlobals settings and command-line flags before the first scene loads. Bootstrap hands the
 * argument array to Parse, which walks it left to right. The -h and -r handlers look ahead and
 * return the index of the last token they consumed, so the main loop resumes after it. Parse only
 * fills the result and its warning list; Apply is the step that writes to TTGlobals, logs each
 * warning and logs a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Quake-style command line parser. Switches may stand alone or carry values; flags may appear in any order.
///   -v                                     enable viewports
///   -p                                     start in Pro mode
///   -f                                     start fullscreen path (welcome screen hidden)
///   -h [hostname] [online [public]]        start as host (optionally named, optionally online; public requires online)
///   -s                                     start with Spout enabled
///   -r widthxheight | -r width height      render the canvas (composite + offscreen render) at this resolution, any aspect
/// Unrecognized switches and malformed values are ignored; a value token directly after -f/-p
/// (e.g. "-p false") is left unconsumed so it cannot have its meaning changed by parse order.
/// </summary>
public static class TTCommandLine
{
    const string KeywordOnline = "online";
    const string KeywordPublic = "public";
    /// <summary>
    /// Width and height in a single -r token may be split by either case of x; any other character
    /// makes TryParseWxH fail.
    /// </summary>
    static readonly char[] ResolutionSeparators = { 'x', 'X' };

    // Per-side bounds for -r.
    public const int MinCanvasSide = 100;
    /// <summary>
    /// Both bounds are inclusive and apply to width and height separately, so 100x15360 passes
    /// while 99x1080 is rejected with a warning.
    /// </summary>
    public const int MaxCanvasSide = 15360;

    /// <summary>
    /// Plain data holder filled by Parse and read by Apply and Describe; by default every flag is
    /// off, the host name is empty and no canvas resolution is set.
    /// </summary>
    public sealed class ParseResult
    {
        public bool EnableViewports;
        public bool IsPro;
        public bool StartFullscreen;
        public bool StartAsHost;
        public string HostName = string.Empty;
        public bool StartOnlineSession;
        public bool StartSessionPublic;
        public bool StartSpout;
        /// <summary>
        /// CanvasWidth and CanvasHeight are only meaningful when this is true; Apply ignores them
        /// otherwise.
        /// </summary>
        public bool HasCanvasResolution;
        public int CanvasWidth;
        public int CanvasHeight;
        /// <summary>
        /// Collects messages about missing, malformed or out-of-range -r input; Parse reports bad
        /// tokens here instead of throwing, and Apply logs them as warnings.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
    }

    public static ParseResult Parse(string[] theArgs)
    {
        ParseResult aResult = new ParseResult();
        // A null array yields the all-default result rather than an exception.
        if (theArgs == null)
        {
            return aResult;
        }

        for (int i = 0; i < theArgs.Length; i++)
        {
            string aToken = theArgs[i];
            // Null or empty entries are skipped without stopping the scan.
            if (string.IsNullOrEmpty(aToken))
            {
                continue;
            }

            // Switches match exactly and case-sensitively; unknown switches and stray value tokens
            // fall through with no effect, and repeating a flag just sets it again.
            switch (aToken)
            {
                case "-v":
                    aResult.EnableViewports = true;
                    break;
                case "-p":
                    aResult.IsPro = true;
                    break;
                case "-f":
                    aResult.StartFullscreen = true;
                    break;
                case "-s":
                    aResult.StartSpout = true;
                    break;
                case "-h":
                    // Each handler returns the last index it consumed, and the loop's i++ moves
                    // past it. For "-h box online" starting at i=0, ParseHost returns 2 and
                    // scanning resumes at 3.
                    i = ParseHost(theArgs, i, aResult);
                    break;
                case "-r":
                    i = ParseCanvasResolution(theArgs, i, aResult);
                    break;
            }
        }

        return aResult;
    }

    static int ParseHost(string[] theArgs, int theIndex, ParseResult theResult)
    {
        theResult.StartAsHost = true;

        int aNext = theIndex + 1;
        // The next token becomes the host name unless it starts with '-' or is the online keyword,
        // so "-h online" starts an unnamed online host.
        if (aNext < theArgs.Length && IsValueToken(theArgs[aNext]) && !IsKeyword(theArgs[aNext], KeywordOnline))
        {
            theResult.HostName = theArgs[aNext];
            aNext++;
        }

        if (aNext < theArgs.Length && IsKeyword(theArgs[aNext], KeywordOnline))
        {
            theResult.StartOnlineSession = true;
            aNext++;

            // public is only recognized directly after online; in "-h public", public is taken by
            // the host-name step above instead.
            if (aNext < theArgs.Length && IsKeyword(theArgs[aNext], KeywordPublic))
            {
                theResult.StartSessionPublic = true;
                aNext++;
            }
        }

        // aNext points one past the last consumed token, so subtracting one gives the caller's
        // resume index; with no extra tokens this returns theIndex itself.
        return aNext - 1;
    }

    static int ParseCanvasResolution(string[] theArgs, int theIndex, ParseResult theResult)
    {
        int aNext = theIndex + 1;
        // A missing value, or one starting with '-', is left unconsumed so the main loop still
        // reads the next switch.
        if (aNext >= theArgs.Length || !IsValueToken(theArgs[aNext]))
        {
            theResult.Warnings.Add("-r needs <width>x<height> or <width> <height>; ignored.");
            return theIndex;
        }

        string aValue = theArgs[aNext];

        int aWidth, aHeight;
        int aLastConsumed;
        // The single-token form ("1920x1080") is tried first, then the two-token form ("1920
        // 1080"), which consumes one extra argument.
        if (TryParseWxH(aValue, out aWidth, out aHeight))
        {
            aLastConsumed = aNext;
        }
        else if (TryParseInt(aValue, out aWidth) && aNext + 1 < theArgs.Length && TryParseInt(theArgs[aNext + 1], out aHeight))
        {
            aLastConsumed = aNext + 1;
        }
        else
        {
            theResult.Warnings.Add("-r expects <width>x<height> or <width> <height>, got '" + aValue + "'; ignored.");
            // The unparseable value token is consumed, so the main loop does not scan it again.
            return aNext;
        }

        // The range check runs only after parsing succeeds, and a rejected size still consumes its
        // tokens.
        if (aWidth < MinCanvasSide || aWidth > MaxCanvasSide || aHeight < MinCanvasSide || aHeight > MaxCanvasSide)
        {
            theResult.Warnings.Add("-r " + aWidth + "x" + aHeight + " is out of range (" + MinCanvasSide + ".." + MaxCanvasSide + " per side); ignored.");
            return aLastConsumed;
        }

        theResult.HasCanvasResolution = true;
        theResult.CanvasWidth = aWidth;
        theResult.CanvasHeight = aHeight;
        return aLastConsumed;
    }

    // "1920x1080" / "1920X1080" -> both parts. Rejects trailing separators and doubled separators.
    static bool TryParseWxH(string theToken, out int theWidth, out int theHeight)
    {
        theWidth = 0;
        theHeight = 0;
        if (string.IsNullOrEmpty(theToken))
        {
            return false;
        }

        // The first separator needs at least one character on each side, so "x1080" and "1920x"
        // fail here.
        int aSep = theToken.IndexOfAny(ResolutionSeparators);
        if (aSep <= 0 || aSep >= theToken.Length - 1)
        {
            return false;
        }
        // A second separator anywhere after the first rejects the token, e.g. "1920xx1080" or
        // "1920x1080x2".
        if (theToken.IndexOfAny(ResolutionSeparators, aSep + 1) >= 0)
        {
            return false;
        }

        return TryParseInt(theToken.Substring(0, aSep), out theWidth) && TryParseInt(theToken.Substring(aSep + 1), out theHeight);
    }

    static bool TryParseInt(string theToken, out int theValue)
    {
        // Invariant culture with NumberStyles.Integer allows surrounding whitespace and a leading
        // sign but no thousands separators or decimals.
        return int.TryParse(theToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out theValue);
    }

    // True for any token that should be treated as an argument rather than a new switch.
    static bool IsValueToken(string theToken)
    {
        // Any token starting with '-' counts as a new switch, so a negative number is never taken
        // as a value.
        return !string.IsNullOrEmpty(theToken) && !theToken.StartsWith("-", StringComparison.Ordinal);
    }

    static bool IsKeyword(string theToken, string theKeyword)
    {
        // Keywords match regardless of case, so ONLINE and Public are accepted.
        return string.Equals(theToken, theKeyword, StringComparison.OrdinalIgnoreCase);
    }

    public static void Apply(ParseResult theResult)
    {
        if (theResult == null)
        {
            return;
        }

        // Only true flags are written; a false field leaves whatever TTGlobals already holds
        // unchanged.
        if (theResult.EnableViewports)
        {
            TTGlobals.SetSetting(TTSetting.EnableViewports, true);
        }

        if (theResult.IsPro)
        {
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eIsPro, true);
        }

        if (theResult.StartFullscreen)
        {
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartFullscreen, true);
            // Starting fullscreen also turns the welcome screen setting off.
            TTGlobals.SetSetting(TTSetting.ShowWelcomeScreen, false);
        }

        if (theResult.StartAsHost)
        {
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartAsHost, true);
            // The host name is passed even when it is empty, which is the ParseResult default.
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eHostName, theResult.HostName ?? string.Empty);
            if (theResult.StartOnlineSession)
            {
                TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartOnlineSession, true);
            }
            if (theResult.StartSessionPublic)
            {
                TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartSessionPublic, true);
            }
        }

        if (theResult.StartSpout)
        {
            TTGlobals.SetCommandLineArg(eCommandLineArgs.eStartSpout, true);
        }

        if (theResult.HasCanvasResolution)
        {
            int aWidth = theResult.CanvasWidth;
            int aHeight = theResult.CanvasHeight;
            // The canvas setting takes the width and the aspect ratio as a float: for 1920x1080
            // that is 1920 and about 1.7778. Height is at least 100 here, so the division never
            // divides by zero.
            TTGlobals.SetSettingCanvas(aWidth, (float)aWidth / (float)aHeight);
            TTGlobals.SetCanvasResolutionCustomWidth(aWidth);
            TTGlobals.SetCanvasResolutionCustomHeight(aHeight);
            TTGlobals.SetCanvasDefaultFormat(-1);
        }

        foreach (string aWarning in theResult.Warnings)
        {
            Debug.LogWarning("[TTCommandLine] " + aWarning);
        }

        // The summary is logged on every run, even when no arguments were given.
        Debug.Log("[TTCommandLine] " + Describe(theResult));
    }

    static string Describe(ParseResult theResult)
    {
        // Produces a compact line such as "v=True p=False f=False h=False(name='', online=False,
        // public=False) s=False r=1920x1080", with r=none when no resolution is set.
        return "v=" + theResult.EnableViewports
            + " p=" + theResult.IsPro
            + " f=" + theResult.StartFullscreen
            + " h=" + theResult.StartAsHost + "(name='" + theResult.HostName + "', online=" + theResult.StartOnlineSession + ", public=" + theResult.StartSessionPublic + ")"
            + " s=" + theResult.StartSpout
            + " r=" + (theResult.HasCanvasResolution ? (theResult.CanvasWidth + "x" + theResult.CanvasHeight) : "none");
    }

    // Runs before the first scene loads, so the whole session sees these settings.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        // The first element of GetCommandLineArgs is the executable path; it matches no switch
        // case and is ignored by Parse.
        Apply(Parse(System.Environment.GetCommandLineArgs()));
    }
}
