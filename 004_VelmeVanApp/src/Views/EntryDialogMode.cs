/*
 * Names three entry-dialog modes; Edit is value 0 and the default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.Services;

namespace VelmeVan.App.Views;

public enum EntryDialogMode { Edit, New, Duplicate }
