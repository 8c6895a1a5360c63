/*
 * Inspection result for one Workshop item: id, status text and folder.
 */
namespace EvleTor.Windows;

internal sealed record WorkshopState(string Id, string Status, string Path);
