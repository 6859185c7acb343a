/*
 * Exposes a fixed list of three resource sources and resolves a connector as a keyed service whose
 * key is the ResourceSource value itself. Get returns null when nothing is registered under that
 * key.
 */
using System;
using System.Collections.Generic;
using Galtevel.Abstractions.Components.Platform;
using Galtevel.Abstractions.Models.Domain.Constants;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Acquisition.Connectors;

public class PlatformConnectorRegistry : IPlatformConnectorRegistry
{
    private readonly IServiceProvider _serviceProvider;

    public PlatformConnectorRegistry(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        Sources = [ResourceSource.ExHentai, ResourceSource.EHentai, ResourceSource.Galtevel];
    }

    public IReadOnlyCollection<ResourceSource> Sources { get; }

    public IPlatformConnector? Get(ResourceSource source) =>
        _serviceProvider.GetKeyedService<IPlatformConnector>(source);
}
