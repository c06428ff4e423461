// Stand-in for the usage and log reporting of Zenvitor.CommUtilities.Native (its server is not available): nothing is sent.
namespace Zenvitor.CommUtilities.Native
{
    public static class SubmitUserBehaviorService
    {
        public static void SubmitUserBehaviorData(string behaviorData, string userId, string apiToken)
        {
        }

        public static void SubmitSystemEvent(string processName)
        {
        }

        public static void SubmitLog(Report.LogInfo logInfo)
        {
        }
    }

    /// <summary>
    /// Sends a feedback message with log files; nothing is sent here.
    /// </summary>
    public static class Feedback
    {
        public static string Description { get; set; }

        public static string ContactEmail { get; set; }

        public static enumFeedbackType FeedbackType { get; set; }

        public static void AddLogFile(string path)
        {
        }

        public static void SubmitFeedback(bool showUI)
        {
        }
    }
}

namespace Zenvitor.CommUtilities
{
    public static class Report
    {
        public static void SubmitUserBehaviorData(string behaviorData, int appId, string userId, string apiToken)
        {
        }

        public class LogInfo
        {
            public string message { get; set; }
            public string code { get; set; }
            public string exe { get; set; }
            public string exe_version { get; set; }
        }
    }

    public enum enumFeedbackType
    {
        Automatic
    }
}
