/*
 * Builds a Unity container in which the config service, the file task repository and the
 * named-pipe agent client are registered with container-controlled lifetimes. The main window view
 * model is resolved from that container each time MainVM is read.
 */
using System;
using System.Net.Http;
using System.Reflection;
using CutwiseAgentClient;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Microsoft.WindowsAPICodePack.Shell;
using MisaZa.Services;
using Unity;
using Unity.Lifetime;

namespace MisaZa;

public class ViewModelLocator
{
    private UnityContainer container;
    /// <summary>
    /// Built once at type initialization by prefixing the path from DbPath.GetPath with
    /// "DataSource=".
    /// </summary>
    private static string dbPath = "DataSource=" + DbPath.GetPath();

    public ViewModelLocator()
    {
        container = new UnityContainer();

        container.RegisterType<IAgentConfig, ConfigService>( new ContainerControlledLifetimeManager());
        container.RegisterType<FileTaskRepositoryService>(new ContainerControlledLifetimeManager());
        // The pipe client is constructed eagerly, before anything resolves it, with the executing
        // assembly's version rendered as a string.
        container.RegisterInstance(new CutwiseAgentPipeClient("CutwiseAgent", Assembly.GetExecutingAssembly().GetName().Version.ToString(), true), new ContainerControlledLifetimeManager());
        // Maps the interface onto the concrete pipe client type registered on the line above.
        container.RegisterType<ICutwiseAgentClient, CutwiseAgentPipeClient>(new ContainerControlledLifetimeManager());
    }

    /// <summary>
    /// MainWindowViewModel is not registered, so each read of this property builds a new instance
    /// and injects the registered services into it.
    /// </summary>
    public MainWindowViewModel MainVM => container.Resolve<MainWindowViewModel>();
}
