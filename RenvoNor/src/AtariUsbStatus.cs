/*
 * Helpers for a connected cartridge outside the update path. Ancestors walks the Windows device
 * tree upward from a device instance ID. Reclaim asks the cartridge firmware over its serial port
 * to reclaim storage space, reading line-based replies through ReadReply.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RenvoNor;

internal static class AtariUsbStatus
{
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Locate_DevNodeW(out uint node,string id,uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Parent(out uint parent,uint node,uint flags);
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Get_Device_IDW(uint node,StringBuilder id,uint length,uint flags);

    /// <summary>
    /// Returns the starting ID and up to seven parents, eight IDs at most. An unlocatable ID gives
    /// an empty set, and any failed lookup ends the walk early with what was gathered.
    /// </summary>
    internal static HashSet<string> Ancestors(string id)
    {
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if(CM_Locate_DevNodeW(out uint node,id,0)!=0) return result;
        for(int depth=0;depth<8;depth++){
            var buffer=new StringBuilder(512); if(CM_Get_Device_IDW(node,buffer,512,0)!=0)break;
            result.Add(buffer.ToString());
            if(CM_Get_Parent(out uint parent,node,0)!=0)break;
            node=parent;
        }
        return result;
    }

    /// <summary>
    /// Uses STATUS to confirm that the same DeviceId and Platform still advertise usb-reclaim
    /// before sending RECLAIM. If STATUS gets no reply within 1 s, the empty report fails that
    /// check as a changed cartridge. RECLAIM then gets 15 s per line.
    /// </summary>
    internal static string Reclaim(FirmwareReport expected,CancellationToken cancel)
    {
        if(expected is null||!expected.Live||!expected.HasFirmwareIdentity||!expected.Has("usb-reclaim")
            ||expected.PortName.Length==0||expected.Get("DeviceId").Length==0)
            throw new IOException("Refresh connected cartridge storage first. Its firmware must support space reclamation.");
        using var connection=new System.IO.Ports.SerialPort(expected.PortName,115200)
            {ReadTimeout=1000,WriteTimeout=1000,NewLine="\n",DtrEnable=true};
        connection.Open(); connection.DiscardInBuffer(); connection.Write("STATUS\n");
        var current=FirmwareReport.Parse(ReadReply(connection,cancel),true);
        if(current.Get("DeviceId")!=expected.Get("DeviceId")||current.Get("Platform")!=expected.Get("Platform")||!current.Has("usb-reclaim"))
            throw new IOException("The cartridge changed. Refresh its storage before continuing.");
        connection.ReadTimeout=15000; connection.Write("RECLAIM\n"); string result=ReadReply(connection,cancel);
        // Result=OK must stand on its own line, so a line such as Result=OKAY does not count.
        if(Regex.IsMatch(result,@"(?:^|\n)Result=OK(?:\r?\n|$)"))
            return "Cartridge space reclaimed. USB storage will reconnect; click Refresh.";
        if(result.Contains("eject-storage-first"))
            throw new IOException("Safely eject every cartridge storage volume, leaving USB connected, then try again.");
        throw new IOException("The cartridge could not reclaim space. "+result.Trim());
    }

    /// <summary>
    /// Collects at most 48 lines or 8192 characters, stopping at the first read timeout or at a
    /// blank line after content.
    /// </summary>
    static string ReadReply(System.IO.Ports.SerialPort connection,CancellationToken cancel)
    {
        var builder=new StringBuilder();
        for(int line=0;line<48&&builder.Length<8192;line++)
        {
            cancel.ThrowIfCancellationRequested();
            string value;
            try{value=connection.ReadLine();}catch(TimeoutException){break;}
            if(value.Trim().Length==0&&builder.Length>0)break;
            builder.AppendLine(value);
        }
        return builder.ToString();
    }
}
