// Plain stand-in for the CAD host (Inventor with its factory-layout add-in), which cannot run here.
// It holds only the members that BatchSync calls. The host is running unless a test says not; opening
// a layout loads the assembly document beside the layout-data file, whose content is simply the layout
// data's text.
using System.IO;

namespace Autodesk.Factory.Interop
{
    public class InventorAutomation
    {
        /// <summary>
        /// Only a test turns the host off.
        /// </summary>
        public static bool HostRunning { get; set; } = true;

        public Inventor.Application InventorApplication { get; } = new Inventor.Application();

        public bool TryGetFactoryAutomation(out object factoryAutomation, out string reason)
        {
            factoryAutomation = HostRunning ? new FactoryAutomation(InventorApplication) : null;
            reason = HostRunning ? string.Empty : "The CAD host is not running";
            return HostRunning;
        }
    }

    /// <summary>
    /// The layout automation object; BatchSync binds its members at run time.
    /// </summary>
    public class FactoryAutomation
    {
        private readonly Inventor.Application m_application;

        public FactoryAutomation(Inventor.Application application)
        {
            m_application = application;
        }

        public bool OpenLayout(string layoutDataPath)
        {
            m_application.ActiveDocument = new Inventor._Document(m_application,
                Path.ChangeExtension(layoutDataPath, "iam"), File.ReadAllText(layoutDataPath));
            return true;
        }
    }
}

namespace Inventor
{
    public class Application
    {
        /// <summary>
        /// Null when no document is open.
        /// </summary>
        public _Document ActiveDocument { get; set; }
    }

    public class _Document
    {
        private readonly Application m_application;
        private readonly string m_content;

        public _Document(Application application, string fullFileName, string content)
        {
            m_application = application;
            m_content = content;
            FullFileName = fullFileName;
        }

        public string FullFileName { get; }

        // Dirty until the file holds the document's content.
        public bool Dirty => !File.Exists(FullFileName) || File.ReadAllText(FullFileName) != m_content;

        public void Save2()
        {
            File.WriteAllText(FullFileName, m_content);
        }

        public void Close(bool SkipSave)
        {
            m_application.ActiveDocument = null;
        }
    }
}
