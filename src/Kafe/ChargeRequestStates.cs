/*
 * Looks up a state's display text under "ChargeState_" plus its enum name.
 */
using TelneRen;

namespace Kafe;

public static class ChargeRequestStates
{
    public static string getName(ChargeRequestState state) => L.i["ChargeState_" + state];
}
