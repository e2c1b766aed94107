// Data the AI agent (AreaSplitter and its window App.MainForm) passes around: settings, the picked
// boundary, the loaded document, chat turns, parsed actions and the chat-site presets.
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace CadTools
{
    /// <summary>Agent settings that AreaSplitter.Load and Save read and write.</summary>
    public sealed class AgentSettings
    {
        public string Mode { get; set; } = Resources.ResourceStrings.c();
        public string PresetId { get; set; } = Resources.ResourceStrings.D();
        public string Provider { get; set; } = Resources.ResourceStrings.d();
        public string EncryptedApiKey { get; set; } = Resources.ResourceStrings.E();
        public string Model { get; set; } = AreaSplitter.GetDefaultModel(Resources.ResourceStrings.d());
        /// <summary>Address of the custom provider, stored as the custom model entry.</summary>
        public string Endpoint { get; set; } = Resources.ResourceStrings.C();
        public bool UseContext { get; set; } = true;
        public bool AutoRunActions { get; set; }
    }

    /// <summary>A boundary picked in the drawing or read from a layout, with its report.</summary>
    public sealed class BoundaryInfo
    {
        public string Layer { get; set; } = "0";
        public string Name => Layer;
        public string Summary { get; set; } = "";
        public string Details { get; set; } = "";
        public string SelectionId { get; set; } = "";
        public int EntityCount { get; set; }
        public Point3d? Center { get; set; }
        public List<Point2d> Points { get; set; } = new List<Point2d>();
        public bool HasRegion { get; set; }
        public bool IsClosed { get; set; }
        public bool IsValid => Points.Count >= 3;
        public List<Point2d> GetPoints() => Points;
        public Point3d? GetBasePoint() => Center;
        /// <summary>The layout the boundary was read from, which layout actions work on.</summary>
        public string GetSpec() => Layer;
    }

    /// <summary>Text of a document the agent has read, kept as context for the chat.</summary>
    public sealed class DocumentMemory
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Text { get; set; } = "";
        public int ParagraphCount { get; set; }
        public int Length => Text.Length;
    }

    /// <summary>One turn of the conversation sent with each request.</summary>
    public sealed class ChatMessage
    {
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
    }

    /// <summary>An action block of a reply: its type, its description and its JSON.</summary>
    public sealed class ChatAction
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string Json { get; set; } = "{}";
        public string GetName() => Name;
        public string GetJson() => Json;
    }

    /// <summary>A chat web site offered in the browser view.</summary>
    public sealed class DivisionPreset
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>Colours gathered while a layout is checked for plotting.</summary>
    public struct EntityColorContext
    {
        public bool IsEnabled;
        public List<string> Items;
        public HashSet<string> Names;
        public Dictionary<string, (Color Color, bool Visible, bool Plotea)> Layers;
    }

    public struct ValueBox { public BoundaryInfo Value; }

    public struct ElementBox { public JsonElement Element; }
}
