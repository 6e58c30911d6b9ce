namespace ElraTro.Desktop.App.ViewModels;

using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using global::BranoRel.Shared.SharedKernel;
using global::ElraTro.Desktop.App.Services;
using global::BranoRel.Application.Features.Auth;
using global::BranoRel.Application.Features.Organizations;
using global::BranoRel.Domain.Entities;
using CommunityToolkit.Mvvm.Input;
using global::BranoRel.Shared.Authorization;
using global::BranoRel.Application.Features.Notifications;
using global::BranoRel.Application.Features.Collection;
using ElraTro.Desktop.App.Views;
using System.Collections.ObjectModel;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using BranoRel.Application.Features.Common;

public partial class MainWindowViewModel
{

    /// <summary>
    /// Shared by the payment and report openers: unlike the Open* commands, which refocus an
    /// existing pane, this always discards a pane under the same key and builds a fresh one. That
    /// way the content's constructor arguments, such as an initial tab, take effect on every call.
    /// </summary>
    private void ReplaceCenterPane(string key, string icon, string title, UserControl content)
    {
        // Remove existing pane with same key
        if (_panesByKey.TryGetValue(key, out var existing))
        {
            // The old pane must leave CenterPanes and _panesByKey together; a dictionary entry
            // left behind would let focus-only openers activate a pane that is no longer shown.
            CenterPanes.Remove(existing);
            _panesByKey.Remove(key);
        }
        var pane = new TilingPaneViewModel(key, icon, title, content);
        CenterPanes.Add(pane);
        // Indexer assignment, not Add, so registering the key cannot throw even if the dictionary
        // already held it.
        _panesByKey[key] = pane;
        ActivePane = pane;
    }
}
