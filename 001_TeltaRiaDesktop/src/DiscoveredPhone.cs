/*
 * Holds one discovered phone as an immutable value: its name, network address, port and an
 * optional device identifier.
 */
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TeltaRia.Desktop;

internal readonly record struct DiscoveredPhone(string Name, string Address, int Port, string? DeviceId = null);
