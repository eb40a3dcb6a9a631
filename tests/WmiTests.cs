using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Chaque test sur un dépôt du stand-in WMI à lui.
public class WmiTests
{
    const string Cim = "[root\\CIMV2:";

    [Fact]
    public void SysInfoReadsEachPartWithVramFromTheRegistryWhenNamed()
    {
        // The padded " CPU X " is expected back trimmed. GPU B lacks DriverVersion and neither GPU
        // has resolution properties, giving an empty string and zeros.
        T.File("STUB_WMI_REPO", Cim + "Win32_Processor]\nName= CPU X \nNumberOfCores=6\nNumberOfLogicalProcessors=12\nMaxClockSpeed=3700\n"
            + Cim + "Win32_VideoController]\nName=GPU A\nAdapterRAM=4293918720\nDriverVersion=1.2\nCurrentRefreshRate=144\n"
            + Cim + "Win32_VideoController]\nName=GPU B\nAdapterRAM=1073741824\n"
            + Cim + "Win32_PhysicalMemory]\nCapacity=8589934592\nSpeed=3200\nConfiguredClockSpeed=0\n"
            + Cim + "Win32_PhysicalMemory]\nCapacity=8589934592\nSpeed=2400\nConfiguredClockSpeed=3000\n"
            + Cim + "Win32_OperatingSystem]\nCaption=Windows\nBuildNumber=22631\nVersion=10.0.22631\n"
            + Cim + "Win32_BaseBoard]\nManufacturer=M\nProduct=P\n"
            + "[root\\Microsoft\\Windows\\Storage:MSFT_PhysicalDisk]\nFriendlyName=N\nSize=1\nMediaType=4\nBusType=17\n"
            + "[root\\Microsoft\\Windows\\Storage:MSFT_PhysicalDisk]\nFriendlyName=S\nSize=2\nMediaType=4\nBusType=11\n"
            + "[root\\Microsoft\\Windows\\Storage:MSFT_PhysicalDisk]\nFriendlyName=H\nSize=3\nMediaType=3\n"
            + "[root\\Microsoft\\Windows\\Storage:MSFT_PhysicalDisk]\nFriendlyName=U\nSize=4\nMediaType=0\n");
        // The path reaches the JSON with doubled backslashes, which the parser reads as single
        // ones; the 0999 subkey is deleted right after sys.info.
        const string cls = "SYSTEM\\\\CurrentControlSet\\\\Control\\\\Class\\\\{4d36e968-e325-11ce-bfc1-08002be10318}\\\\0999";
        // DriverDesc 'gpu a' matches GPU A regardless of case, so its vram becomes the registry's
        // 12884901888 instead of AdapterRAM 4293918720, while GPU B keeps its AdapterRAM.
        T.Run("reg.write", "{hive:'HKLM',path:'" + cls + "',name:'DriverDesc',value:'gpu a'}");
        T.Run("reg.write", "{hive:'HKLM',path:'" + cls + "',name:'HardwareInformation.qwMemorySize',kind:'QWord',value:12884901888}");
        string info = T.S(T.Run("sys.info"));
        Registry.LocalMachine.DeleteSubKeyTree(cls.Replace("\\\\", "\\"));
        // Two 8 GiB modules total 17179869184. Disks map MediaType 4 with BusType 17 to NVMe, 4
        // with 11 to SSD, 3 to HDD and 0 to Disque, and board joins manufacturer and product.
        Assert.Equal("{\"cpu\":{\"name\":\"CPU X\",\"cores\":6,\"threads\":12,\"mhz\":3700},"
            + "\"gpus\":[{\"name\":\"GPU A\",\"driver\":\"1.2\",\"vram\":12884901888,\"width\":0,\"height\":0,\"hz\":144},"
            + "{\"name\":\"GPU B\",\"driver\":\"\",\"vram\":1073741824,\"width\":0,\"height\":0,\"hz\":0}],"
            + "\"ram\":{\"total\":17179869184,\"speed\":3200,\"modules\":2},\"os\":{\"name\":\"Windows\",\"build\":\"22631\",\"version\":\"10.0.22631\"},"
            + "\"board\":\"M P\",\"disks\":[{\"model\":\"N\",\"size\":1,\"type\":\"NVMe\"},{\"model\":\"S\",\"size\":2,\"type\":\"SSD\"},"
            + "{\"model\":\"H\",\"size\":3,\"type\":\"HDD\"},{\"model\":\"U\",\"size\":4,\"type\":\"Disque\"}]}", info);
    }

    [Fact]
    public void GpuUsageSumsThreeDEnginesCappedAtHundred()
    {
        string engine = Cim + "Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine]\nName=pid_1_eng_0_";
        T.File("STUB_WMI_REPO", engine + "engtype_3D\nUtilizationPercentage=60\n" + engine + "ENGTYPE_3D\nUtilizationPercentage=30\n"
            + engine + "engtype_VideoDecode\nUtilizationPercentage=50\n");
        // Only engines whose name holds engtype_3D, in any case, count: 60 + 30 = 90, leaving out
        // VideoDecode's 50.
        Assert.Equal(90.0, T.Run("gpu.usage"));
        T.File("STUB_WMI_REPO", engine + "engtype_3D\nUtilizationPercentage=70\n" + engine + "engtype_3D\nUtilizationPercentage=50\n");
        // 70 + 50 = 120 is capped at 100.
        Assert.Equal(100.0, T.Run("gpu.usage"));
        T.File("STUB_WMI_REPO", Cim + "Win32_Processor]\n");
        // The namespace exists but the engine class does not, so the stub's Get throws, and
        // gpu.usage is expected to answer 0 instead.
        Assert.Equal(0.0, T.Run("gpu.usage"));
    }

    [Fact]
    public void MemoryGuessesRatedSpeedFromPartNumbersAndNamesTheType()
    {
        string m = Cim + "Win32_PhysicalMemory]\nCapacity=8589934592\n";
        T.File("STUB_WMI_REPO", m + "PartNumber=F4-3200C16-8GVK\nSMBIOSMemoryType=26\nSpeed=2133\nConfiguredClockSpeed=3200\n"
            + m + "PartNumber=KF560C30-16\nSMBIOSMemoryType=34\nSpeed=4800\nConfiguredClockSpeed=4800\n"
            + m + "PartNumber=HX8000-2666\nSMBIOSMemoryType=26\nSpeed=2666\nConfiguredClockSpeed=2666\n"
            + m + "SMBIOSMemoryType=0\nSpeed=2400\nConfiguredClockSpeed=2400\n");
        var r = T.D(T.Run("diag.memory"));
        // Expected rated speeds are 3200 from F4-3200C16, 6000 from KF560C30, 2666 for HX8000-2666
        // rather than 8000, and 0 with no part number.
        Assert.Equal("3200,6000,2666,0", string.Join(",", ((List<object>)r["modules"]).Select(o => T.D(o)["rated"])));
        // configured 2400 equals the lowest ConfiguredClockSpeed, jedec 4800 the highest Speed and
        // rated 6000 the highest guess.
        Assert.Equal("2400 4800 6000 DDR4", r["configured"] + " " + r["jedec"] + " " + r["rated"] + " " + r["type"]);
    }

    [Fact]
    public void GpuDiagnosticGivesDriverDateAndNvidiaVersion()
    {
        T.File("STUB_WMI_REPO", Cim + "Win32_VideoController]\nName=NVIDIA GeForce\nDriverVersion=32.0.15.9186\nDriverDate=20240809000000.000000-000\nPNPDeviceID=PCI\\1\n"
            + Cim + "Win32_VideoController]\nName=Radeon\nDriverVersion=31.0.21001.45002\nDriverDate=2023\n");
        // The CIM DriverDate becomes milliseconds since the Unix epoch, and the unreadable "2023"
        // gives null. The NVIDIA version takes the last five digits of 15 and 9186, 59186, read as
        // 591.86. Radeon gets no nvidia key.
        Assert.Equal("[{\"name\":\"NVIDIA GeForce\",\"driver\":\"32.0.15.9186\",\"pnp\":\"PCI\\\\1\",\"driverDate\":1723161600000,\"nvidia\":\"591.86\"},"
            + "{\"name\":\"Radeon\",\"driver\":\"31.0.21001.45002\",\"pnp\":\"\",\"driverDate\":null}]", T.S(T.Run("diag.gpu")));
    }
}
