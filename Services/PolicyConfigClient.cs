using System.Runtime.InteropServices;

namespace DynamicIsland.Services;

/// <summary>
/// Windows' own audio policy object (CLSID of CPolicyConfigClient). Creating it and casting to
/// AudioService.IPolicyConfig reaches SetDefaultEndpoint, which the public Core Audio API lacks.
/// </summary>
[ComImport]
[Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
internal class PolicyConfigClient { }
