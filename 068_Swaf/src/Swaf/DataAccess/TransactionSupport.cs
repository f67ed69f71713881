/*
 * Declares four transaction levels: none, uses, requires and requiresNew.
 */
namespace Swaf.DataAccess {
	public enum TransactionSupport{ none, uses, requires, requiresNew }
}
