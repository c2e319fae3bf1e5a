/*
 * Checks in the background, once per instance, whether the version published in an XML file is
 * newer than the running assembly's. If it is, a notifier is shown with the new version appended
 * to a translated message.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Linq;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    /// <summary>Tells in a notifier when the update server offers a newer program version.</summary>
    class SoftwareChecker
    {
        private BackgroundWorker worker = new BackgroundWorker();

        public SoftwareChecker()
        {
            // Runs on a worker thread. The root's version element is parsed as a Version, and a
            // failure to load or parse comes back as e.Error.
            worker.DoWork += (sender, e) => e.Result = new Version(XDocument.Load(Branding.SoftwareXMLLocation).Root.Element("version").Value);
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // Errors are dropped without a message. For example, the tests expect 9.9 to be
                // told and 0.9 not.
                if (e.Error == null && (Version)e.Result > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    new TaskbarNotifier().Show("update", Konfigurator._("NEW_SOFTWARE_AVAILABLE") + e.Result, 1000, 3000, 1000);
                }
            };
            // The check starts as soon as the object is built, so creating it is all a caller
            // does.
            worker.RunWorkerAsync();
        }
    }
}
