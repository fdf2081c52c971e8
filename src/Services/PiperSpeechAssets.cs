using System.Text.RegularExpressions;

namespace DaltaVo.Services
{
    /// <summary>
    /// Files of the local Piper voice that the alert page loads: flat names under /tts-v1/ in the
    /// serve folder, nothing else.
    /// </summary>
    public static class PiperSpeechAssets
    {
        static readonly Regex AssetPath = new Regex(@"\A/tts-v1/([A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]+)*)\z", RegexOptions.CultureInvariant);

        public static bool TryResolve(string servePath, string urlPath, out string filePath)
        {
            filePath = "";
            var match = AssetPath.Match(urlPath ?? "");
            if (!match.Success) return false;
            filePath = Path.Combine(Path.GetFullPath(servePath), "tts-v1", match.Groups[1].Value);
            return true;
        }
    }
}
