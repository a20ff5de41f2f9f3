using System;

namespace CrashDetector
{
    public class CrashDetector
    {
        private bool crashStarted = false;
        private string errorText = "";
        public string BuildPath = "";

        public void Dispatch(string data)
        {
            // The start line sets the flag before the append below, so it is captured. The end
            // line is appended before the end check below, so the dump holds both marker lines.
            if (data.Trim() == "++ MbedOS Fault Handler ++")
            {
                crashStarted = true;
            }
            if (crashStarted)
            {
                errorText += data;
            }
            // An end line with no start line still opens the form, with empty text.
            if (data.Trim() == "= System will be rebooted due to a fatal error =")
            {
                TriggerErrorHelper();
                // Strings are immutable, so clearing errorText here leaves the form's ErrorText
                // unchanged.
                crashStarted = false;
                errorText = "";
            }
        }

        protected void TriggerErrorHelper()
        {
            CrashHelperForm errorForm = new CrashHelperForm();
            errorForm.ErrorText = errorText;
            errorForm.FolderPath = BuildPath;
            errorForm.BuildPathChanged += HelperForm_BuildPathChanged;
            errorForm.Show();
        }

        /// <summary>
        /// Keeps the last valid build folder so the next crash's form starts with it.
        /// </summary>
        private void HelperForm_BuildPathChanged(object sender, string e)
        {
            BuildPath = e;
        }
    }
}
