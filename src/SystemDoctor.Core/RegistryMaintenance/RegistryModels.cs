/*
 * Records the result of registry removal or restore work: one outcome per address, gathered in a
 * report with a cancellation flag.
 */
namespace SystemDoctor.Core.RegistryMaintenance;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;

public sealed record RegistryOutcome(RegistryAddress Address,Guid? BackupId,RegistryActionState State,string Message,bool CompletionUnknown=false);
/// <summary>
/// Counts are recomputed from Outcomes on every read.
/// </summary>
public sealed record RegistryOperationReport(IReadOnlyList<RegistryOutcome> Outcomes,bool Cancelled)
{public int RemovedCount=>Outcomes.Count(item=>item.State==RegistryActionState.Removed);public int RestoredCount=>Outcomes.Count(item=>item.State==RegistryActionState.Restored);}
