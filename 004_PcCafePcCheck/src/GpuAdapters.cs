using System.Runtime.InteropServices;

namespace PcCafePcCheck;

/// <summary>DXGI adapter를 읽은 결과요.</summary>
internal sealed record GpuAdapterInfo(string Name, uint VendorId, ulong DedicatedVideoMemory);

/// <summary>
/// Windows 그래픽 장치 목록을 순서대로 읽어, 점검이 어떤 GPU를 거쳤는지 알려줘요.
/// </summary>
internal static class GpuAdapters
{
    // COM GUID라서 대소문자 구분 규칙에서 예외예요.
    private static readonly Guid Factory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Factory6 = new("c1b6694f-ff09-44a9-b03c-77900a0a1d17");
    private static readonly Guid Adapter1 = new("29038f61-3839-4626-91fd-086879011a05");

    // DXGI 슬롯 순서(dxgi.h): IUnknown 뒤로 Release=2, GetDesc1=10, EnumAdapters1=12, EnumAdapterByGpuPreference=29예요.
    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern unsafe int CreateDXGIFactory1(Guid* riid, nint* factory);

    /// <summary>
    /// Hardware adapters, high-performance first (IDXGIFactory6), or in EnumAdapters1 order where
    /// Factory6 is missing. An empty list when DXGI cannot be read.
    /// </summary>
    internal static unsafe IReadOnlyList<GpuAdapterInfo> HighPerformanceFirst()
    {
        var adapters = new List<GpuAdapterInfo>();
        nint factory = 0, factory6 = 0;
        try
        {
            var factoryId = Factory1;
            if (CreateDXGIFactory1(&factoryId, &factory) < 0) return adapters;
            var factory6Id = Factory6;
            var adapterId = Adapter1;
            if (((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot(factory, 0))(factory, &factory6Id, &factory6) < 0)
                factory6 = 0;
            for (uint index = 0; ; index++)
            {
                nint adapter;
                // DXGI_GPU_PREFERENCE_HIGH_PERFORMANCE is 2; DXGI_ERROR_NOT_FOUND (negative) ends the list.
                var found = factory6 != 0
                    ? ((delegate* unmanaged[Stdcall]<nint, uint, int, Guid*, nint*, int>)Slot(factory6, 29))(factory6, index, 2, &adapterId, &adapter)
                    : ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, 12))(factory, index, &adapter);
                if (found < 0) break;
                AdapterDesc1 desc;
                var read = ((delegate* unmanaged[Stdcall]<nint, AdapterDesc1*, int>)Slot(adapter, 10))(adapter, &desc);
                Release(adapter);
                // DXGI_ADAPTER_FLAG_SOFTWARE (2): the Basic Render Driver is not a GPU to check.
                if (read >= 0 && (desc.Flags & 2) == 0)
                    adapters.Add(new GpuAdapterInfo(new string(desc.Description), desc.VendorId, desc.DedicatedVideoMemory));
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
        finally
        {
            if (factory6 != 0) Release(factory6);
            if (factory != 0) Release(factory);
        }
        return adapters;
    }

    private static unsafe void Release(nint instance) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(instance, 2))(instance);

    /// <summary>DXGI_ADAPTER_DESC1.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct AdapterDesc1
    {
        public fixed char Description[128];
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint AdapterLuidLow;
        public int AdapterLuidHigh;
        public uint Flags;
    }

    /// <summary>목록 첫 장치가 아닌 다른 장치로 읽혔으면 첫 장치를 돌려줘요. 수리에는 쓰지 않아요.</summary>
    /// <remarks>
    /// 고성능을 판단하지 않아요. 읽힌 장치보다 다른 장치가 앞서 나올 때뿐이에요.
    /// 목록이 비었거나 읽힌 장치 이름이 없으면 알리지 않아요.
    /// 같은 모델이 복수면 고른 쪽을 식별할 수 없어요.
    /// </remarks>
    internal static GpuAdapterInfo? Missed(string? renderer, IReadOnlyList<GpuAdapterInfo> adapters)
    {
        // Without a renderer name or any adapter there is nothing to compare against, so no doubt
        // is raised here.
        if (adapters.Count == 0 || string.IsNullOrWhiteSpace(renderer))
        {
            return null;
        }

        // Whatever the enumeration lists first is treated as the preferred adapter; no capability
        // is compared.
        var preferred = adapters[0];
        
        if (Matches(renderer, preferred))
        {
            return null;
        }

        // Names can repeat, so a match on any adapter sharing the first one's name counts as the
        // first one, and nothing is reported.
        return adapters.Any(a => a.Name == preferred.Name && Matches(renderer, a)) ? null : preferred;
    }

    /// <summary>어떤 GPU로 검사됐는지 한 줄, 구분할 수 없으면 null.</summary>
    internal static string? Doubt(string? renderer, IReadOnlyList<GpuAdapterInfo> adapters)
    {
        if (adapters.Count == 0)
        {
            return "그래픽 장치 목록을 읽지 못해 검사한 GPU가 고성능 GPU인지 확인하지 못했습니다.";
        }

        var missed = Missed(renderer, adapters);

        if (missed is not null)
        {
            return $"고성능 GPU '{missed.Name}' 대신 이 장치로 검사되었습니다. 모니터 연결 단자와 Windows 그래픽 설정을 확인해 주세요.";
        }

        // Only duplicates of the first adapter's name count; two cards named the same give a count
        // of 2.
        var sameCount = adapters.Count(a => a.Name == adapters[0].Name);

        return sameCount > 1 ? $"같은 모델 GPU {sameCount}개 중 한 장치만 검사되었습니다(어느 장치인지 구분할 수 없음)." : null;
    }

    // WebGL 이름은 드라이버가 만든 문자열이라 앞뒤에 다른 글자가 붙을 수 있어요. 대소문자를 무시한 포함 비교로 같은 장치인지 가려요.
    private static bool Matches(string renderer, GpuAdapterInfo adapter) => adapter.Name.Length > 0 && renderer.Contains(adapter.Name.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the vtable pointer at the start of a COM object and returns the function pointer in
    /// the given slot.
    /// </summary>
    private static unsafe nint Slot(nint instance, int index) => (*(nint**)instance)[index];
}
