/*
 * Stands in for the host application's plug-in SDK, which can't be had here: the interfaces that
 * the plug-in implements and the types that they pass, with only the members that it uses.
 */
using System;
using System.Collections.Generic;

namespace PhaseOne.Plugin
{
    public interface IOpenWithPlugin
    {
        IEnumerable<PluginAction> GetOpenWithActions(IDictionary<string, int> argInfo, OpenWithPluginRole argRole);
        PluginActionOpenWithResult StartOpenWithTask(FileHandlingPluginTask argTask, ReportProgress argProgress);
    }

    public interface IFileHandlingPlugin
    {
        IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles);
    }

    public interface ISettingsPlugin
    {
        IEnumerable<ElementsGroup> GetSettings();
        bool UpdateSettings(string argKey, object argValue);
        bool HandleEvent(SettingsEvent argSettingsEvent, Item argItem);
    }

    public delegate void ReportProgress(double argProgress);

    public enum OpenWithPluginRole
    {
    }

    public class PluginAction
    {
        public PluginAction(string argDisplayName, string argIdentifier)
        {
            DisplayName = argDisplayName;
            Identifier = argIdentifier;
        }

        public string DisplayName { get; }
        public string Identifier { get; }
        public object Image { get; set; }
    }

    public class FileHandlingPluginTask
    {
        public FileHandlingPluginTask(Guid argIdentifier, PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            Identifier = argIdentifier;
            PluginAction = argPluginAction;
            Files = argFiles;
        }

        public Guid Identifier { get; }
        public PluginAction PluginAction { get; }
        public IEnumerable<string> Files { get; }
    }

    public class PluginActionOpenWithResult
    {
        public PluginActionOpenWithResult(bool argSuccess)
        {
            Success = argSuccess;
        }

        public bool Success { get; }
    }

    public class SettingsEvent
    {
    }

    public class Item
    {
    }

    public class Element
    {
        public Element(string argId, string argLabel)
        {
            Id = argId;
            Label = argLabel;
        }

        public string Id { get; }
        public string Label { get; }
    }

    public class ElementsGroup
    {
        public ElementsGroup(string argId, string argLabel, Element[] argElements)
        {
            Id = argId;
            Label = argLabel;
            Elements = argElements;
        }

        public string Id { get; }
        public string Label { get; }
        public Element[] Elements { get; }
    }

    public class MultipleListItem : Element
    {
        public MultipleListItem(string argId, string argLabel, List<ListOption> argOptions) : base(argId, argLabel)
        {
            Options = argOptions;
        }

        public bool HasSearchField { get; set; }
        public List<ListOption> Options { get; }
        public List<ListOption> Values { get; set; }
    }

    public class ListOption
    {
        public ListOption(string argId, string argName)
        {
            Id = argId;
            Name = argName;
        }

        public string Id { get; }
        public string Name { get; }
        public object Image { get; set; }
    }
}
