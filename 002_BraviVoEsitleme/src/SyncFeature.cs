namespace BraviVo.Esitleme;

/// <summary>Eşitleme bu sürümde sunulmuyor; masaüstünün kapalı kapısıyla (App.SyncSwitch) aynı.</summary>
public static class SyncFeature
{
    public static bool OpenInThisBuild => false;
}
