/*
 * Shared named choices: the capture modes, the icon identifiers, the rectangle-shaped annotation
 * kinds and the editor's drawing tools.
 */
namespace SnapMark;

internal enum CaptureMode
{
    Editor, Clipboard, Record,
}

internal enum Ico
{
    Select, Arrow, Line, Box, Ellipse, Pen, Highlight, Text, Step, Blur, Crop,
    Undo, Redo, Copy, Save, ChevronDown, Drag, Camera, Plus, Minus, Fit, Check,
    Folder, Image, Timer, Close, Clipboard, Keyboard, Settings, Record,
}

internal enum RectKind
{
    Box, Ellipse, Highlight, Blur,
}

internal enum Tool
{
    Select, Arrow, Line, Box, Ellipse, Pen, Highlight, Text, Step, Blur, Crop,
}
