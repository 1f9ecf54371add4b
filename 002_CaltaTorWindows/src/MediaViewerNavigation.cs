/*
 * Bundles a media viewer's label, optional previous/next steps, menu and shown callback.
 */
using System.Windows.Controls;
namespace CaltaTor.Windows;
public sealed record MediaViewerNavigation(string Label, Action? Previous, Action? Next, ContextMenu Actions, Action Shown);
