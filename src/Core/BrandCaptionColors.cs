using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>Caption plate colours, BGRA, stored the same way as <see cref="Daemon.RecordingOverlayBgra"/>'s properties.</summary>
/// <param name="AccentBgra">The accent strip on the plate's leading edge.</param>
/// <param name="PanelBgra">The plate behind the text. Translucent, so the visual behind it still reads through.</param>
/// <param name="TextBgra">The caption text itself.</param>
internal readonly record struct BrandCaptionColors(uint AccentBgra, uint PanelBgra, uint TextBgra);
