namespace GaldaVio.Automation;

/// <summary>The kind of global input event seen during a walkthrough recording.</summary>
internal enum WalkthroughInputKind { MouseDown, MouseUp, Wheel, Key }
