/*
 * Single entitlement, given a fixed explicit numeric value rather than zero.
 */
namespace Common.Enums {
    public enum Entitlement
    {
		Smartstation = 0xABCD
    }
}
