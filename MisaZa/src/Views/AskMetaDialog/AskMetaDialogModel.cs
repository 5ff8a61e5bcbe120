/*
 * View model for a dialog with a prompt, a list of presets and the selected one. Its three
 * commands differ only in the flags they set before passing the model itself to the close handler
 * given to the constructor.
 */
using System.Collections.Generic;
using System.Windows.Input;
using static CutwiseAgentCommon.Models.MetaDataPresets;
using DynamicData.Binding;
using ReactiveUI.Fody.Helpers;
using MisaZa.Commands;

namespace MisaZa.Views.AskMetaDialog
{
    class AskMetaDialogModel : AbstractNotifyPropertyChanged
    {
        [Reactive]
        public IList<Preset> Presets { get; set; }
        [Reactive]
        public Preset SelectedPreset { get; set; }
        [Reactive]
        public bool OK { get; set; }
        [Reactive]
        public bool ShowDontUse { get; set; }
        [Reactive] public bool DontUse { get; set; }
        [Reactive] public string Prompt { get; set; } = "";
        public ICommand CancelCommand { get; }
        public ICommand DontUSeCommand { get; }
        public ICommand OKCommand { get; }

        public AskMetaDialogModel(System.Action<AskMetaDialogModel> closeHandler)
        {
            // Cancel leaves OK and DontUse as they were, false unless set earlier. The don't-use
            // command sets OK as well, so OK being true does not tell it apart from the OK
            // command.
            CancelCommand = new RelayCommand(o =>
            {
                closeHandler.Invoke(this);
            }, o => true);
            OKCommand = new RelayCommand(o =>
            {
                OK = true;
                closeHandler.Invoke(this);
            }, o => true);
            DontUSeCommand = new RelayCommand(o =>
            {
                OK = true;
                DontUse = true;
                closeHandler.Invoke(this);
            }, o => true);
        }
    }
}
