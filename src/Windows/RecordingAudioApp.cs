using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>One row in the recording audio-app picker.</summary>
internal sealed record RecordingAudioApp(string Executable, string Name, System.Drawing.Bitmap Icon, bool Playing);
