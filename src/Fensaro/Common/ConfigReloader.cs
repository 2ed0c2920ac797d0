using System;
using System.IO;
using UnityEngine;

namespace FensaroCore.Common
{
    /// <summary>
    /// Reloads a BepInEx config when its file changes on disk.
    /// </summary>
    internal sealed class ConfigReloader : IDisposable
    {
        private readonly BepInEx.Configuration.ConfigFile _config;
        private FileSystemWatcher _watcher;
        private volatile bool _changed;   // Set by watcher threads.
        private float _reloadAt;          // Only act on the main thread.
        private int _retries;

        /// <summary>
        /// Watches the config file of the mod.
        /// </summary>
        internal ConfigReloader(BepInEx.Configuration.ConfigFile config)
        {
            _config = config;
            try
            {
                string path = config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                _watcher.Changed += (s, e) => { _changed = true; };
                _watcher.Created += (s, e) => { _changed = true; };   // Editors that save by delete and create.
                _watcher.Renamed += (s, e) => { _changed = true; };
                _watcher.EnableRaisingEvents = true;
                ModLog.Verbose("ConfigReloader: watching " + path);
            }
            catch (ArgumentException ex) { ModLog.Warn("Config file watcher not started (bad path; edits to the .cfg need a restart): " + ex.Message); }
            catch (IOException ex) { ModLog.Warn("Config file watcher not started (edits to the .cfg need a restart): " + ex.Message); }
        }

        /// <summary>
        /// True when the file watcher is running.
        /// </summary>
        internal bool Watching { get { return _watcher != null && _watcher.EnableRaisingEvents; } }

        /// <summary>
        /// Reloads after the file has settled. Call it from the Update loop.
        /// </summary>
        internal bool Tick()
        {
            if (_changed) { _changed = false; _reloadAt = Time.realtimeSinceStartup + 0.5f; _retries = 0; }
            if (_reloadAt <= 0f || Time.realtimeSinceStartup < _reloadAt) return false;
            _reloadAt = 0f;
            try
            {
                if (!File.Exists(_config.ConfigFilePath)) { ModLog.Verbose("ConfigReloader: the file is gone, nothing reloaded"); return false; }
                _config.Reload();
                ModLog.Info("Config file changed on disk - reloaded.");
                return true;
            }
            catch (IOException ex)
            {
                if (++_retries <= 3) { _reloadAt = Time.realtimeSinceStartup + 1.0f; ModLog.Verbose("ConfigReloader: file locked, retry " + _retries + ": " + ex.Message); }
                else ModLog.Warn("Config reload failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the watcher.
        /// </summary>
        public void Dispose()
        {
            if (_watcher == null) return;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
            ModLog.Verbose("ConfigReloader: stopped");
        }
    }
}
