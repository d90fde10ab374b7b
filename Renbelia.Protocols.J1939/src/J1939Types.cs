namespace Renbelia.Protocols.J1939;

/// <summary>
/// Lamp states as carried by DM1/DM2's status byte. Each lamp is two bits and the fourth
/// state is "not available" rather than a third real state.
/// </summary>
public enum LampState : byte
{
   Off = 0,
   On = 1,
   /// <summary>
   /// Each lamp takes two bits, so a value outside 0 to 3 can only come from reading the wrong
   /// bits.
   /// </summary>
   Reserved = 2,
   NotAvailable = 3
}

/// <summary>
/// Acknowledgment PGN (59392) control byte.
///
/// <para>A NACK (value 1) is a request that the unit answered with "no"; a true refusal
/// is <see cref="AccessDenied"/> (2).</para>
/// </summary>
public enum AcknowledgmentControl : byte
{
   Positive = 0,
   Negative = 1,
   /// <summary>
   /// Values 0 to 3 are the whole range this enum defines; any other control byte is not named
   /// here.
   /// </summary>
   AccessDenied = 2,
   CannotRespond = 3
}

/// <summary>
/// Where a DTC sits in the life of the fault.
/// </summary>
public enum DiagnosticCategory
{
   /// <summary>Currently failing.</summary>
   Active = 0,

   /// <summary>Failed, now quiet. DM2 is built from these.</summary>
   PreviouslyActive = 1,

   /// <summary>Failed once; counted but not yet confirmed.</summary>
   Pending = 2,

   /// <summary>
   /// The numbers here are this library's own ordering, not values read off the bus.
   /// </summary>
   EmissionsActive = 3,

   EmissionsPreviouslyActive = 4,

   /// <summary>Cannot be erased by DM11 or disconnecting the battery; cleared only by the
   /// faulty component passing its system check.</summary>
   Permanent = 5
}
