using System;
using System.Threading.Tasks;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Helper
{
    internal enum ActivableResult
    {
        Success,
        NotActivated
    }

    /// <summary>
    /// Functions that need an activated (paid) copy.
    /// </summary>
    internal enum Functions
    {
        ExportNoAds,
        ExportSubtitle
    }

    /// <summary>
    /// Answers from the app's own activation state (PassportViewModel.IsActivated): without
    /// activation every function is refused.
    /// </summary>
    internal static class LicenseHelper
    {
        private static ActivableResult Current =>
            ViewModelLocator.Instance.Passport?.IsActivated == true ? ActivableResult.Success : ActivableResult.NotActivated;

        /// <summary>
        /// Item1: the function itself; Item2: the activation it depends on.
        /// </summary>
        public static Task<Tuple<ActivableResult, ActivableResult>> CanFunctionExecute(Functions function)
        {
            var result = Current;
            return Task.FromResult(Tuple.Create(result, result));
        }

        public static ActivableResult CanExportSubtitle(double length)
        {
            return Current;
        }
    }
}
