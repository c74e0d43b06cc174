// Stand-in for Dalamud, the game client's plug-in host (not served by any registry): the plug-in
// interface of both API generations the plug-ins use, service injection through Create<T>, and
// plug-in configuration saved as JSON in a folder the host names.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalamud.Configuration;
using Dalamud.Interface;
using Dalamud.IoC;
using Dalamud.Plugin.Ipc;
using Newtonsoft.Json;

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}

namespace Dalamud.IoC
{
    /// <summary>Marks a property that Create&lt;T&gt; fills from the host's services.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Interface
{
    /// <summary>The host raises Draw every frame inside an ImGui frame.</summary>
    public class UiBuilder
    {
        public event Action? Draw;

        public event Action? OpenMainUi;

        public void RunDraw() => Draw?.Invoke();

        public void RunOpenMainUi() => OpenMainUi?.Invoke();
    }
}

namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable
    {
    }

    public record PluginManifest(string Name);

    public interface IDalamudPluginInterface
    {
        PluginManifest Manifest { get; }

        UiBuilder UiBuilder { get; }

        T? Create<T>() where T : class;

        IPluginConfiguration? GetPluginConfig();

        void SavePluginConfig(IPluginConfiguration? config);

        ICallGateProvider<TRet> GetIpcProvider<TRet>(string name);

        ICallGateProvider<T1, TRet> GetIpcProvider<T1, TRet>(string name);
    }

    /// <summary>
    /// One per loaded plug-in. Services are the host's objects; a constructor parameter or a
    /// [PluginService] property gets the first one of its type.
    /// </summary>
    public class DalamudPluginInterface : IDalamudPluginInterface
    {
        private static readonly JsonSerializerSettings ConfigSettings =
            new() { TypeNameHandling = TypeNameHandling.Objects, Formatting = Formatting.Indented };

        private readonly string configDirectory;
        private readonly object[] services;

        public DalamudPluginInterface(string name, string configDirectory, params object[] services)
        {
            Manifest = new PluginManifest(name);
            this.configDirectory = configDirectory;
            this.services = services;
        }

        public PluginManifest Manifest { get; }

        public UiBuilder UiBuilder { get; } = new();

        private string ConfigFile => Path.Combine(configDirectory, Manifest.Name + ".json");

        /// <summary>Static services first, so that the constructor can use them.</summary>
        public T? Create<T>() where T : class
        {
            Inject(typeof(T), null, BindingFlags.Static);
            var constructor = typeof(T).GetConstructors()[0];
            var instance = (T)constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            Inject(typeof(T), instance, BindingFlags.Instance);
            return instance;
        }

        private void Inject(Type type, object? target, BindingFlags scope)
        {
            foreach (var property in type.GetProperties(scope | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (property.GetCustomAttribute<PluginServiceAttribute>() != null && Resolve(property.PropertyType) is { } service)
                    property.SetValue(target, service);
            }
        }

        private object? Resolve(Type type) => type.IsInstanceOfType(this) ? this : services.FirstOrDefault(type.IsInstanceOfType);

        public IPluginConfiguration? GetPluginConfig() =>
            File.Exists(ConfigFile) ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(ConfigFile), ConfigSettings) : null;

        public void SavePluginConfig(IPluginConfiguration? config)
        {
            Directory.CreateDirectory(configDirectory);
            File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(config, ConfigSettings));
        }

        public ICallGateProvider<TRet> GetIpcProvider<TRet>(string name) => new CallGateProvider<object, TRet>(name);

        public ICallGateProvider<T1, TRet> GetIpcProvider<T1, TRet>(string name) => new CallGateProvider<T1, TRet>(name);
    }
}

namespace Dalamud.Plugin.Ipc
{
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;

    public interface ICallGateProvider<TRet>
    {
        void RegisterAction(Action action);

        void UnregisterAction();
    }

    public interface ICallGateProvider<T1, TRet>
    {
        void RegisterAction(Action<T1> action);

        void UnregisterAction();
    }

    public class IpcNotReadyError(string name) : Exception($"IPC method {name} was not registered yet");

    /// <summary>A named gate shared by every plug-in of the process; one handler at a time.</summary>
    public class CallGate
    {
        private static readonly Dictionary<string, CallGate> Gates = new();
        private readonly string name;
        private Delegate? handler;

        private CallGate(string name) => this.name = name;

        public static CallGate Get(string name)
        {
            if (!Gates.TryGetValue(name, out var gate))
                Gates[name] = gate = new CallGate(name);
            return gate;
        }

        public void Register(Delegate handler) => this.handler = handler;

        public void Unregister() => handler = null;

        /// <summary>Throws IpcNotReadyError while nothing is registered, as a missing provider does.</summary>
        public object? Invoke(params object?[] args)
        {
            if (handler == null)
                throw new IpcNotReadyError(name);
            try
            {
                return handler.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }
    }

    internal class CallGateProvider<T1, TRet>(string name) : ICallGateProvider<TRet>, ICallGateProvider<T1, TRet>
    {
        public void RegisterAction(Action action) => CallGate.Get(name).Register(action);

        public void RegisterAction(Action<T1> action) => CallGate.Get(name).Register(action);

        public void UnregisterAction() => CallGate.Get(name).Unregister();
    }
}
