using System;

namespace QuadeDex.Data
{
    public interface IMobiSourceData
    {
        string MacAddress { get; }
        string SSIDName { get; }
        string KeyInfo { get; }
        string DisplayName { get; }
        bool IsRequestConnect { get; set; }
        bool IsInfrastructureMode { get; }
        MobiCardStatus MobiCardStatus { get; set; }
        int UploadProgress { get; set; }
        System.Drawing.Image ThumbImage { get; set; }

        event EventHandler MobiCardStatusChanged;

        void StartLastphotoDetectTimer();
    }
}
