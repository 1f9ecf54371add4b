namespace CaltaTor.Windows;

// Remembered, non-secret UI state only: no conversation body or token.
internal sealed record DesktopResume(string Owner,string Chat,double Width,double Height,bool Maximized);
