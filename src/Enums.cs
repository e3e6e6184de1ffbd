/*
 * Declares the option sets used across the workbench's image, PDF and plot tools, its settings
 * pages, its window behaviour and its icons. All are plain enums with implicit numbering from
 * zero, so inserting or reordering members changes the integer that every later member stands for.
 */

namespace BriveNix {
  internal enum Appearance {
    System,
    Light,
    Dark
  }

  internal enum BatchPlace {
    Written,
    Unchanged,
    Failed,
    Replaced
  }

  internal enum ImageOperation {
    Compress,
    Convert,
    Resize,
    Watermark,
    CombineImage,
    CombinePdf
  }

  internal enum ImageOutput {
    Jpeg,
    Png,
    Bmp,
    JpegLong,
    WebP,
    Tiff,
    Avif,
    Gif,
    Ico
  }

  internal enum ResizeMode {
    Crop,
    Fit,
    Stretch,
    Pad,
    Cover
  }

  internal enum SettingsCategory {
    AccountInfo,
    General,
    Shortcuts,
    Reset
  }

  internal enum ToolPage {
    Images,
    Pdf,
    Lorvofen,
    Settings
  }

  internal enum WatermarkPosition {
    Center,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    TopCenter,
    MiddleLeft,
    MiddleRight,
    BottomCenter
  }

  /// <summary>
  /// Ask is 0, so an unset field of this type means asking the user.
  /// </summary>
  internal enum WindowCloseAction {
    Ask,
    Minimize,
    Exit
  }

  internal enum WorkspaceIcon {
    Images,
    Pdf,
    Lorvofen,
    Settings,
    Compress,
    Convert,
    Resize,
    Watermark,
    Stack,
    Document
  }
}
