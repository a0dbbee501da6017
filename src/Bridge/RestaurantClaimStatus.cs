using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using Velopack;
using Velopack.Sources;

namespace evvoVik.Bridge;

/// <summary>
/// Declaration order gives NeedCode 0 and Ready 1. Unknown is NeedCode under the name App uses:
/// no restaurant is known yet.
/// </summary>
public enum RestaurantClaimStatus { NeedCode, Ready, Unknown = NeedCode }
