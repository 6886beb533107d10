// Stand-in for Capture One's plug-in SDK (PhaseOne.Plugin), which no registry serves.
// It holds only the types and members TorleTo uses; each keeps what it is given so the
// host can read it back.
using System;
using System.Collections.Generic;

namespace PhaseOne.Plugin
{
    public interface IEditingPlugin
    {
        IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo);
        PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress);
    }

    public interface IFileHandlingPlugin
    {
        IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles);
    }

    public interface IPublishingPlugin
    {
        IEnumerable<PluginAction> GetPublishingActions(int argFilesAmount);
        PluginActionPublishResult StartPublishingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress);
    }

    public interface IActionSettings
    {
        IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues);
        bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue);
        ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings);
    }

    public interface IVariantProcessing
    {
        IDictionary<string, object> GetProcessingSettingsForAction(PluginAction argAction);
        ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction);
    }

    // Answers true once the user has stopped the task.
    public delegate bool ReportProgress(int done, int total, string text);

    public class PluginAction
    {
        public PluginAction(string name, string identifier)
        {
            Name = name;
            Identifier = identifier;
        }
        public string Name { get; }
        public string Identifier { get; }
    }

    public enum PluginTaskEnvironmentKey
    {
        PathServerCatalog
    }

    public class PluginTask
    {
        public PluginTask(Guid id, PluginAction pluginAction, IEnumerable<string> files)
        {
            Id = id;
            PluginAction = pluginAction;
            Files = files;
        }
        public Guid Id { get; }
        public PluginAction PluginAction { get; }
        public IEnumerable<string> Files { get; }
        public IDictionary<string, object> Settings { get; set; }
        public IDictionary<PluginTaskEnvironmentKey, string> Environment { get; set; }
    }

    public class FileHandlingPluginTask : PluginTask
    {
        public FileHandlingPluginTask(Guid id, PluginAction pluginAction, IEnumerable<string> files)
            : base(id, pluginAction, files)
        {
        }
    }

    public class PluginActionImageResult
    {
        public PluginActionImageResult(string[] files) { Files = files; }
        public string[] Files { get; }
    }

    public class PluginActionPublishResult
    {
        public PluginActionPublishResult(Uri folder, string message)
        {
            Folder = folder;
            Message = message;
        }
        public Uri Folder { get; }
        public string Message { get; }
    }

    public class PluginException : Exception
    {
        public PluginException(string message) : base(message) { }
    }

    public class PluginOperationCancelled : PluginException
    {
        public PluginOperationCancelled() : base("The operation was cancelled.") { }
    }

    public class ValidationResult
    {
    }

    public enum ProcessingSettingsVisibility
    {
        None
    }

    public class ElementsGroup
    {
        public ElementsGroup(string id, string name, Element[] elements)
        {
            Id = id;
            Name = name;
            Elements = elements;
        }
        public string Id { get; }
        public string Name { get; }
        public Element[] Elements { get; }
    }

    public abstract class Element
    {
    }

    public abstract class Item : Element
    {
        protected Item(string id, string name)
        {
            Id = id;
            Name = name;
        }
        public string Id { get; }
        public string Name { get; }
        public string InformativeText { get; set; }
    }

    public class LabelItem : Item
    {
        public LabelItem(string id, string name) : base(id, name) { }
        public string Value { get; set; }
    }

    public class TextItem : Item
    {
        public TextItem(string id, string name) : base(id, name) { }
        public string Value { get; set; }
    }

    public class ListOption
    {
        public ListOption(string id, string name)
        {
            Id = id;
            Name = name;
        }
        public string Id { get; }
        public string Name { get; }
    }

    public class ListItem : Item
    {
        public ListItem(string id, string name, ListOption[] options) : base(id, name) { Options = options; }
        public ListOption[] Options { get; }
        public ListOption Value { get; set; }
    }

    public class FileItem : Item
    {
        public FileItem(string id, string name) : base(id, name) { }
        public bool IsFolderSelector { get; set; }
        public bool AllowsMultipleSelections { get; set; }
        public IEnumerable<string> Value { get; set; }
        public string InitialDirectory { get; set; }
        public string Placeholder { get; set; }
    }
}

namespace PhaseOne.Plugin.ProcessSettings
{
    public enum COProcessFileFormat { Undefined, TIFF }
    public enum COProcessBits { COProcessBits16 }
    public enum COProcessTiffCompression { None }
    public enum COPublishCropMethod { Crop }
    public enum COProcessSharpeningControl { Off }
    public enum COProcessMetadataIncludeKeywords { IncludeKeywords }
}
