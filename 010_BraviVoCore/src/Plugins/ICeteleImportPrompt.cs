using BraviVo.Core.Plugins;

namespace BraviVo.Core.Cetele;

/// <summary>Asks whether the old Çetele program's data is copied or the plugin starts empty; null when the question was closed.</summary>
public interface ICeteleImportPrompt
{
    CeteleImportChoice? Ask();
    /// <summary>Confirms an empty start; false keeps the question for next time.</summary>
    bool ConfirmEmpty();
}
