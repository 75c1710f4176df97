// Stand-in for the maker's CommonUtils.OsSystem.PnP: runs Windows' pnputil and tells the language of its output.
namespace CommonUtils.OsSystem.PnP
{
    using System;
    using System.Collections.Generic;
    using CommonUtils.OsExecute;

    public enum PnPUtilLanguage
    {
        English,
        German,
        Spanish,
        French,
        Italian,
        PortugueseBrazilian,
        Japanese,
        Korean,
        Russian,
        ChineseSimplified,
        ChineseTraditional,
    }

    public static class PnPUtilExecutor
    {
        /// <summary>Windows 11 24H2, from which pnputil can write its listings as XML (/format xml).</summary>
        public static readonly Version WIN11_24H2 = new Version(10, 0, 26100);
    }

    public interface IPnPDevice
    {
        /// <summary>Runs pnputil with <paramref name="arguments"/>; <paramref name="output"/> gets what it printed.</summary>
        /// <returns>pnputil's exit code.</returns>
        int RunPnPUtil(string arguments, ref string output);

        /// <summary>The language of pnputil's output, from its first (banner) line; null where it is not known.</summary>
        PnPUtilLanguage? DetectPnPUtilLanguage(string bannerLine);
    }

    public class PnPDevice : IPnPDevice
    {
        public static readonly char[] WHITESPACE_CHARS = { ' ', '\t', '\r', '\n', '\u00A0', '\u3000', '\uFEFF' };

        // The banner that pnputil prints first, in each language of Windows that the BA reads pnputil's listings in.
        private static readonly Dictionary<string, PnPUtilLanguage> BANNERS = new Dictionary<string, PnPUtilLanguage>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft PnP Utility"] = PnPUtilLanguage.English,
            ["Microsoft-PnP-Hilfsprogramm"] = PnPUtilLanguage.German,
            ["Utilidad PnP de Microsoft"] = PnPUtilLanguage.Spanish,
            ["Utilitaire PnP Microsoft"] = PnPUtilLanguage.French,
            ["Utilità PnP Microsoft"] = PnPUtilLanguage.Italian,
            ["Utilitário PnP da Microsoft"] = PnPUtilLanguage.PortugueseBrazilian,
            ["Microsoft PnP ユーティリティ"] = PnPUtilLanguage.Japanese,
            ["Microsoft PnP 유틸리티"] = PnPUtilLanguage.Korean,
            ["Служебная программа Microsoft PnP"] = PnPUtilLanguage.Russian,
            ["Microsoft PnP 工具"] = PnPUtilLanguage.ChineseSimplified,
            ["Microsoft PnP 公用程式"] = PnPUtilLanguage.ChineseTraditional,
        };

        private readonly IOsExecute _osExecute;

        public PnPDevice(IOsExecute osExecute)
        {
            _osExecute = osExecute;
        }

        public int RunPnPUtil(string arguments, ref string output)
        {
            return _osExecute.Execute("pnputil", arguments, out output);
        }

        public PnPUtilLanguage? DetectPnPUtilLanguage(string bannerLine)
        {
            if (bannerLine != null && BANNERS.TryGetValue(bannerLine.Trim(WHITESPACE_CHARS), out var language))
            {
                return language;
            }

            return null;
        }
    }
}
