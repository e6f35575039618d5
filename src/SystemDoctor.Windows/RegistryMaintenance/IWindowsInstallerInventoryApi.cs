/*
 * Declares three enumeration-style calls that write into caller-supplied StringBuilder buffers,
 * exchange buffer sizes through ref length arguments and return numeric status codes.
 */
using System.Security.Principal;
using System.Text;

namespace SystemDoctor.Windows.RegistryMaintenance;

internal interface IWindowsInstallerInventoryApi
{
  uint Component(uint index, StringBuilder component, out uint context, StringBuilder sid, ref uint sidLength);
  uint Client(string component, uint index, StringBuilder product, out uint context, StringBuilder sid, ref uint sidLength);
  int Path(string product, string component, string sid, uint context, StringBuilder path, ref uint pathLength);
}
