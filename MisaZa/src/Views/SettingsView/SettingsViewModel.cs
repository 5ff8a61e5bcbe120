/*
 * Keeps an editable copy of the agent configuration for a settings screen, tracks whether it
 * differs from the last loaded version, and writes it back on request. Each configuration pushed
 * by IAgentConfig is copied twice: one copy is edited and one is kept as the baseline, and setConf
 * spreads the values into the bindable properties and collections. Property changes, edits to the
 * two collections and a manual signal for preset-list edits are merged into one observable. That
 * observable recomputes ConfigChanged and also serves as the can-execute condition of the Revert
 * and SaveAndRestart commands. Folder and file choices go through CommonInteractions, and messages
 * and the preset picker use the MahApps DialogCoordinator.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Reactive;
using System.Reflection;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using DynamicData.Binding;
using DynamicData;
using Microsoft.Win32;
using Unity;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MahApps.Metro.Controls.Dialogs;
using static CutwiseAgentCommon.Models.MetaDataPresets;
using static CutwiseAgentCommon.Models.FolderMonitorConfig;
using CutwiseAgentCommon.Models;
using MisaZa.Services;
using MisaZa.Views.AskMetaDialog;
using MisaZa.Interactions;
using System.Reactive.Subjects;

namespace MisaZa.Views.SettingsView
{
  /// <summary>
  /// Every property setter raises OnPropertyChanged only when the value actually differs, so
  /// reassigning the same value never re-triggers the change tracking built in the constructor.
  /// </summary>
  public class SettingsViewModel : AbstractNotifyPropertyChanged
  {
    #region Поля и свойства

    [Reactive]
    public string VersionText
    {
      get => versionText;
      set
      {
        // Ordinal comparison: two nulls count as equal and raise nothing, but null and an empty
        // string differ.
        if (!string.Equals(versionText, value, StringComparison.Ordinal))
        {
          versionText = value;
          OnPropertyChanged(nameof(VersionText));
        }
      }
    }

    [Reactive]
    public string EndPointBase
    {
      get =>  endPointBase;
      set
      {
        if (!string.Equals(endPointBase, value, StringComparison.Ordinal))
        {
          endPointBase = value;
          OnPropertyChanged(nameof(EndPointBase));
        }
      }
    }

    [Reactive]
    public IList<Preset> PresetsInfo
    {
      get => presetsInfo;
      set
      {
        // Assigning the same list instance raises nothing, and adding or removing items inside the
        // list never passes through this setter.
        if (Equals(presetsInfo, value))
        {
          return;
        }
        presetsInfo = value;
        OnPropertyChanged(nameof(PresetsInfo));
      }
    }

    [Reactive]
    public ObservableCollection<MonitorFolder> MonitorFolders // должно быть копией того, что в конфиге
    {
      get => monitorFolders;
      set
      {
        if (Equals(monitorFolders, value))
        {
          return;
        }
        monitorFolders = value;
        OnPropertyChanged(nameof(MonitorFolders));
      }
    }

    [Reactive]
    public bool ConfigChanged
    {
      get => configChanged;
      set
      {
        if (configChanged != value)
        {
          configChanged = value;
          OnPropertyChanged(nameof(ConfigChanged));
        }
      }
    }

    [Reactive]
    public bool PresetsActive
    {
      get => presetsActive;
      set
      {
        if (presetsActive != value)
        {
          presetsActive = value;
          OnPropertyChanged(nameof(PresetsActive));
        }
      }
    }

    [Reactive]
    public bool AskForPreset
    {
      get => askForPreset;
      set
      {
        if (askForPreset != value)
        {
          askForPreset = value;
          OnPropertyChanged(nameof(AskForPreset));
        }
      }
    }
    [Reactive]
    public ObservableCollection<Preset> DefaultPresets
    {
      get => defaultPresets;
      set
      {
        if (Equals(defaultPresets, value))
        {
          return;
        }
        defaultPresets = value;
        OnPropertyChanged(nameof(DefaultPresets));
      }
    }
    [Reactive]
    public string SaveFolder
    {
      get => saveFolder;
      set
      {
        if (!string.Equals(saveFolder, value, StringComparison.Ordinal))
        {
          saveFolder = value;
          OnPropertyChanged(nameof(SaveFolder));
        }
      }
    }
    [Reactive]
    public SaveOptions SaveOption
    {
      get => saveOption;
      set
      {
        if (saveOption != value)
        {
          saveOption = value;
          OnPropertyChanged(nameof(SaveOption));
        }
      }
    }
    [Reactive]
    public bool ShowEstimateTasks
    {
      get => showEstimateTasks;
      set
      {
        if (showEstimateTasks != value)
        {
          showEstimateTasks = value;
          OnPropertyChanged(nameof(ShowEstimateTasks));
        }
      }
    }
   [Reactive]
    public bool UnpackZips
    {
      get => unpackZips;
      set
      {
        if (unpackZips != value)
        {
          unpackZips = value;
          OnPropertyChanged(nameof(UnpackZips));
        }
      }
    }

    /// <summary>
    /// Each command is exposed only as ICommand for the view, while the typed ReactiveCommand
    /// fields below keep the results that the constructor subscribes to.
    /// </summary>
    public ICommand ChangeFolder => _changeFolder;
    public ICommand DeleteFolder => _deleteFolder;
    public ICommand AddFolder => _addFolder;
    public ICommand UseConfig => _useConfig;
    public ICommand Revert => _revert;
    public ICommand SaveAndRestart => _saveConfig;
    public ICommand UsePreset => _usePreset;
    public ICommand DeletePreset => _deletePreset;
    public ICommand ChangeSaveFolder => _changeSaveFolder;
    #endregion

    #region Поля

    //копия конфига, которую пользователь может менять в интерфейсе до нажатия на Save
    private CutwiseAgentConfig _newConfig;
    //копия, с которой можно сравнить измененения, чтобы обновить флаг,
    //что пользователь может сохранить изменения
    private CutwiseAgentConfig _oldConfig;

    //Backing stores

    private string versionText;
    private string endPointBase;
    private IList<Preset> presetsInfo;
    private bool presetsActive;
    private bool configChanged;
    private bool askForPreset;
    private string saveFolder;
    private SaveOptions saveOption;
    private bool showEstimateTasks;
    private bool unpackZips;

    //вспомогательные коллекции для более лкгкого обмена информацией между вью и контрол-ом
    private ObservableCollection<MonitorFolder> monitorFolders =
     new ObservableCollection<MonitorFolder>();
    private ObservableCollection<Preset> defaultPresets =
     new ObservableCollection<Preset>();
    //Commands

    private readonly ReactiveCommand<MonitorFolder, MonitorFolder> _changeFolder;
    private readonly ReactiveCommand<MonitorFolder, Unit> _deleteFolder;
    private readonly ReactiveCommand<Unit, string> _addFolder;
    private readonly ReactiveCommand<Unit, string> _useConfig;
    private readonly ReactiveCommand<Unit, Unit> _revert;
    private readonly ReactiveCommand<Unit, Unit> _saveConfig;
    private readonly ReactiveCommand<ICollection<Preset>, Unit> _usePreset;
    private readonly ReactiveCommand<(ICollection<Preset>, Preset), Unit> _deletePreset;
    private readonly ReactiveCommand<Unit, string> _changeSaveFolder;

    /// <summary>
    /// Source of configuration snapshots and the target of SaveConfig, which is called by both the
    /// import and the save commands.
    /// </summary>
    private readonly IAgentConfig agentConfig_;
    #endregion

    public SettingsViewModel(IAgentConfig agentConfig)
    {
        // Fallback path used when a non-default save option is chosen while no save folder is set.
        string userSavingPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Cutwise Files\\");

      agentConfig_ = agentConfig;

      // Every configuration pushed by the service replaces both copies and refreshes the view on
      // the dispatcher thread, so any unsaved edits are discarded.
      agentConfig_.Config
                  .ObserveOnDispatcher()
                  .Subscribe(config =>
      {
        // Two separate copies let the UI mutate _newConfig while _oldConfig stays untouched as the
        // baseline for ConfigHasChanged and Revert.
        _newConfig = config.GetCopy();
        _oldConfig = config.GetCopy();
        setConf(_newConfig);
      });

      //сменить папку в локации
      _changeFolder = ReactiveCommand.CreateFromTask<MonitorFolder, MonitorFolder>(async folder =>
      {
        // An empty or whitespace answer, for example from a cancelled dialog, leaves the folder as
        // it is and the command yields null.
        string newPath = await CommonInteractions.SelectFolder.Handle("Select folder for upload");

        if (!string.IsNullOrWhiteSpace(newPath))
        {
          // The existing MonitorFolder is changed in place, and the AutoRefresh on Path below
          // turns this into a change notification.
          folder.Path = newPath;
          return folder;
        }

        return null;
      });

      //удалить папку из локации
      _deleteFolder = ReactiveCommand.Create<MonitorFolder>(folder =>
      {
        // Removing from the bound collection is enough for the change tracking, because the saved
        // folder list is rebuilt from MonitorFolders only at save time.
        MonitorFolders.Remove(folder);
      });

      //добавить папку в локацию
      _addFolder = ReactiveCommand.CreateFromObservable(() =>
      { 
          return CommonInteractions.SelectFolder.Handle("Select folder to monitor");
      });
      // The chosen path is added only if validatePath accepts it, so empty and duplicate paths are
      // dropped. Each new folder starts with an empty preset list.
      _addFolder.Subscribe(async newPath =>
      {
          if (await validatePath(newPath))
          {
          MonitorFolders.Add(new MonitorFolder() { Path = newPath, Presets = new ObservableCollection<Preset>() });
          }
      });
      _changeSaveFolder = ReactiveCommand.CreateFromObservable(() =>
      {
          return CommonInteractions.SelectFolder.Handle("Select folder to monitor");
      });

      _changeSaveFolder.Subscribe(newPath =>
      {
          // A cancelled selection returns an empty string, which keeps the current save folder.
          if (!string.IsNullOrEmpty(newPath))
          {
              SaveFolder = newPath;
          }
      });
      //выбрать файл с конфигом
      _useConfig = ReactiveCommand.CreateFromObservable(() =>
      {
        return CommonInteractions.SelectFile.Handle(("Select file with configuration", "json"));
      });

      _useConfig.Subscribe(async filePath =>
      {
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }
        try
        {
                // Only the top-level "MetaDataPresets" array of the chosen JSON file is used, and
                // it replaces the whole preset catalogue.
                var list = JObject.Parse(File.ReadAllText(filePath))["MetaDataPresets"].ToObject<List<Preset>>();
                if (list != null)
                {
                    _newConfig.MetaPresets.Presets = list;
                    // The import is saved right away instead of waiting for SaveAndRestart. Any
                    // other unsaved edits held in _newConfig at that moment are written with it.
                    agentConfig_.SaveConfig(_newConfig);
                }
            }
        catch (Exception e)
        {
                // Any exception from reading, parsing or saving ends here and is reported in a
                // dialog. The configuration is left unchanged if the failure happened before
                // SaveConfig.
                await DialogCoordinator.Instance.ShowMessageAsync(this, "Error!", $"Can't parse config file: {e.Message}!");
        }

      });


       // AutoRefresh on Path is needed because ChangeFolder edits an item in place. Without it
       // only adds and removes would be noticed.
       var hasChangesInFolders = this.monitorFolders.ToObservableChangeSet(x => x).AutoRefresh(f => f.Path).Select(s => ConfigHasChanged());
       var hasChangesInDefaultPresets = this.defaultPresets.ToObservableChangeSet(x => x).Select(s => ConfigHasChanged());
       // Preset lists inside each MonitorFolder, and the lists passed to the preset commands, are
       // not observed by the change sets above, so those commands push to this subject to force a
       // recheck.
       var hasChangesInPresets = presetListUpdated.Select(s => ConfigHasChanged());
       // Every source maps to a fresh ConfigHasChanged result. The final Select stores it in
       // ConfigChanged as a side effect, so the flag is refreshed only while Revert or
       // SaveAndRestart are subscribed to it as their can-execute source.
       var hasChanges = this.WhenAnyValue(
              t => t.EndPointBase,
              t => t.AskForPreset,
              t => t.SaveFolder,
              t => t.SaveOption,
              t => t.ShowEstimateTasks,
              t => t.UnpackZips)
       .Select(eb =>
       {
           // Example: switching SaveOption from 0 to any other value while SaveFolder is empty
           // sets SaveFolder to Documents\Cutwise Files\. That assignment fires WhenAnyValue
           // again, and on the second pass the folder is no longer empty, so nothing more happens.
           if(eb.Item4!= 0 && string.IsNullOrEmpty(eb.Item3))
           {
               SaveFolder = userSavingPath;

            }
           return ConfigHasChanged();
       }).Merge(hasChangesInFolders).Merge(hasChangesInDefaultPresets).Merge(hasChangesInPresets).Select(ch => ConfigChanged = ch);
      //если нажали revert, возвращаем конфиг, imported из файла настроек
      _revert = ReactiveCommand.Create(() =>
      {
        // Restores the UI from the baseline copy. The resulting property and collection changes
        // bring ConfigChanged back to false.
        setConf(_oldConfig);
      }, hasChanges);
          
      //если нажали SaveAndRestart, сохраняем новый конфиг
      _saveConfig = ReactiveCommand.Create(() =>
      {
            // Every UI value is copied into _newConfig at save time, and the endpoint is trimmed
            // of surrounding whitespace.
            _newConfig.EndPointBase = EndPointBase.Trim();
            // The folder list is rebuilt from scratch in UI order, and each linked preset is
            // reduced to its Id.
            _newConfig.FolderMonitor.Folders = new List<Folder>();
            foreach (var f in MonitorFolders)
            {
                _newConfig.FolderMonitor.Folders.Add(new Folder() { Path = f.Path, 
                    MetaPresets = f.Presets.Select(p => p.Id).ToList() });
            }
            _newConfig.DefaultPresets = DefaultPresets.Select(p => p.Id).ToList();
            _newConfig.AskForPreset = AskForPreset;
            _newConfig.DefaultSaveOption = SaveOption;
            _newConfig.DefaultSavePath = SaveFolder;
            _newConfig.ShowEstimations = ShowEstimateTasks;
            _newConfig.UnpackZips = UnpackZips;
            // The preset catalogue itself is not touched here, so _newConfig keeps the presets
            // from the last load or import.
            agentConfig_.SaveConfig(_newConfig);
      }, hasChanges);
      
      // Links one more preset to the given list, which is either a folder's preset list or
      // DefaultPresets, after the user picks it in a modal dialog.
      _usePreset = ReactiveCommand.CreateFromTask<ICollection<Preset>>(async presetList =>
      {
          var customDialog = new CustomDialog
          {
              Title = "Select preset"
          };
          // The dialog model calls this back to close the dialog, which in turn lets
          // WaitUntilUnloadedAsync below finish.
          var dataContext = new AskMetaDialogModel(instance =>
          {
              DialogCoordinator.Instance.HideMetroDialogAsync(this, customDialog);
          });

          // Only presets not already in the target list are offered.
          dataContext.Presets = PresetsInfo.Except(presetList).ToList();
          dataContext.Prompt = "Choose preset to link:";
          customDialog.Content = new AskMetaDialogControl { DataContext = dataContext };
          await DialogCoordinator.Instance.ShowMetroDialogAsync(this, customDialog);
          // Execution resumes only after the dialog is gone, so SelectedPreset and OK hold the
          // user's final answer.
          await customDialog.WaitUntilUnloadedAsync();

          var newPreset = dataContext.SelectedPreset;
          if (dataContext.OK == false || newPreset == null)
          {
              return;
          }

          // A list may hold only one preset per Pattern. A match is replaced only if the user
          // confirms, and otherwise the addition is cancelled.
          var existing = presetList.Where(p => p.Pattern == newPreset.Pattern).FirstOrDefault();
          if(existing != null)
          {
              if (await DialogCoordinator.Instance.ShowMessageAsync(this, "Information",
                  $"There is already preset for this pattern {newPreset.Pattern}: \"{existing.Title}\", replace with \"{newPreset.Title}\"?",
                  MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Affirmative)
              {
                  presetList.Remove(existing);
              }
              else
              {
                  return;//если в папке уже есть такой пресет и мы не хотим его заменять, отменяем добавление
              }
          }
          presetList.Add(newPreset);
          // Forces a recheck of ConfigChanged, because changes inside this list are not observed.
          presetListUpdated.OnNext(true);
      });

      // The parameter pairs the list to edit with the preset to remove from it.
      _deletePreset = ReactiveCommand.Create<(ICollection<Preset>, Preset)>(presetPair =>
      {
          presetPair.Item1.Remove(presetPair.Item2);
          presetListUpdated.OnNext(true);
      });

       // Taken from the executing assembly's version.
       VersionText = "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
    /// <summary>
    /// This field initializer runs before the constructor body, so the subject already exists when
    /// hasChangesInPresets is built.
    /// </summary>
    private Subject<bool> presetListUpdated = new Subject<bool>();
    //Сравниваем нынешний конфиг с копией, чтобы отследить, можем ли сохранить конфиг
    private bool ConfigHasChanged()
    {
      // Before the first configuration arrives nothing can be saved or reverted.
      if (_oldConfig == null)
      {
        return false;
      }
      // Scalar settings are compared first, and the first difference found returns true.
      if (_oldConfig.DefaultSaveOption != SaveOption)
      {
        return true;
      }
      if (_oldConfig.DefaultSavePath != SaveFolder)
      {
        return true;
      }

      if (_oldConfig.ShowEstimations != ShowEstimateTasks)
      {
        return true;
      }

      if (_oldConfig.EndPointBase != EndPointBase)
      {
        return true;
      }

      if (_oldConfig.AskForPreset != AskForPreset)
      {
        return true;
      }

      if (_oldConfig.DefaultPresets == null && DefaultPresets.Count() > 0)
      {
        return true;
      }
      if (_oldConfig.DefaultPresets != null)
      {
          // Default presets are compared as sets of Ids, so order and duplicates do not matter.
          // Example: old [1,2] and current [2,1] count as unchanged, while old [1,2] and current
          // [1] count as changed.
          if (_oldConfig.DefaultPresets.Except(DefaultPresets.Select(p => p.Id).ToList()).Count() > 0 ||
              DefaultPresets.Select(p => p.Id).ToList().Except((_oldConfig.DefaultPresets)).Count() > 0)
          {
              return true;
          }
      }

      if (_oldConfig.FolderMonitor.Folders == null && MonitorFolders.Count > 0)
      {
        return true;
      }
      if (_oldConfig.FolderMonitor.Folders != null)
      {
        // Folders are compared by position, so order matters. Example: old [A,B] and current [B,A]
        // return true at index 0 even though they hold the same paths.
        if (_oldConfig.FolderMonitor.Folders.Count != MonitorFolders.Count)
        {
          return true;
        }
        for (int i = 0; i < MonitorFolders.Count; i++)
        {
          if (MonitorFolders[i].Path != _oldConfig.FolderMonitor.Folders[i].Path)
          {
            return true;
          }
          if (_oldConfig.FolderMonitor.Folders[i].MetaPresets == null && MonitorFolders[i].Presets.Count() > 0)
          {
            return true;
          }
          if(_oldConfig.FolderMonitor.Folders[i].MetaPresets != null)
          {
              // Each folder's presets are compared as sets of Ids, just like the default presets.
              if (_oldConfig.FolderMonitor.Folders[i].MetaPresets.Except(MonitorFolders[i].Presets.Select(p => p.Id).ToList()).Count() > 0 ||
                  MonitorFolders[i].Presets.Select(p => p.Id).ToList().Except(_oldConfig.FolderMonitor.Folders[i].MetaPresets).Count() > 0)
              {
                  return true;
              }
          }
        }
      }

      if (_oldConfig.UnpackZips != UnpackZips)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Returns true only for a non-empty path that no existing folder already uses, under ordinal
    /// string equality. Duplicates trigger an error dialog.
    /// </summary>
    private async Task<bool> validatePath(string path)
    {
      //если выбрали папку
      if (!string.IsNullOrEmpty(path))
      {
        //проверяем, что выбрали новую
        if (MonitorFolders.Any(f => f.Path == path))
        {
          await DialogCoordinator.Instance.ShowMessageAsync(this, "Error!", $"Folder {path} already monitored!");
          return false;
        }
        return true;
      }
      return false;
    }

    //при загрузке записываем на вью данные из конфига
    private void setConf(CutwiseAgentConfig newConfig)
    {
      // Each property assignment may fire the change tracking, and ConfigHasChanged always
      // compares against _oldConfig.
      EndPointBase = newConfig.EndPointBase;
      PresetsInfo = newConfig.MetaPresets.Presets;
      PresetsActive = newConfig.MetaPresets.Presets != null && newConfig.MetaPresets.Presets.Count > 0;
      AskForPreset = newConfig.AskForPreset;
      DefaultPresets.Clear();
      // Default presets are rebuilt from the catalogue and keep the catalogue's order. An Id with
      // no matching catalogue preset is silently dropped.
      foreach(var p in PresetsInfo.Where(p => newConfig.DefaultPresets.Contains(p.Id)))
      {
          DefaultPresets.Add(p);
      }
      MonitorFolders.Clear();
      if (newConfig.FolderMonitor.Folders != null)
      {
        foreach (var folder in newConfig.FolderMonitor.Folders)
        {
          var f = new MonitorFolder() { Path = folder.Path };
          if (folder.MetaPresets != null)
          {
            // Each folder gets a fresh collection, so later edits in the UI never touch the
            // configuration object.
            f.Presets = new ObservableCollection<Preset>(
              PresetsInfo.Where(p => folder.MetaPresets.Contains(p.Id)));
          } else
          {
            f.Presets = new ObservableCollection<Preset>();
          }
          MonitorFolders.Add(f);
        }
      }
      // SaveOption is set before SaveFolder, so an empty stored path with a non-zero option is
      // briefly replaced by the Documents fallback. The next line then assigns the stored path
      // again.
      SaveOption = newConfig.DefaultSaveOption;
      SaveFolder = newConfig.DefaultSavePath;
      ShowEstimateTasks = newConfig.ShowEstimations;
      UnpackZips = newConfig.UnpackZips;
    }



    /// <summary>
    /// Bindable row for one monitored folder: its path and the presets linked to it. These are
    /// converted to and from the configuration's Folder objects in setConf and at save time.
    /// </summary>
    public class MonitorFolder : AbstractNotifyPropertyChanged
    {
      private string path;
      [Reactive]
      public string Path
      {
        get => path;
        set
        {
          if (!string.Equals(path, value, StringComparison.Ordinal))
          {
            path = value;
            OnPropertyChanged(nameof(Path));
          }
        }
      }

      /// <summary>
      /// Replacing this collection raises PropertyChanged, but adding or removing items does not
      /// reach the parent's change tracking except through presetListUpdated.
      /// </summary>
      private ObservableCollection<Preset> presets;
      [Reactive]
      public ObservableCollection<Preset> Presets
      {
        get => presets;
        set
        {
          if (Equals(presets, value))
          {
            return;
          }
          presets = value;
          OnPropertyChanged(nameof(Presets));
        }
      }
    }




  }
}
