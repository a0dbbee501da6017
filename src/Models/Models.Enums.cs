using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using Velopack;
using Velopack.Sources;
namespace evvoVik.Models
{
    /// <summary>
    /// Members have no explicit values, so their numbers follow declaration order; reordering
    /// changes any stored numbers.
    /// </summary>
    /// <summary>
    /// Free, Available and Open are other names of Blank (no order yet); Pending is Printed.
    /// </summary>
    public enum TableStatus { Blank, Running, Printed, Hold, Free = Blank, Available = Blank, Open = Blank, Pending = Printed }
    public enum OrderType { DineIn, Delivery, Pickup }
}
