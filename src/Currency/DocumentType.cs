/*
 * Two document kinds, Universal and RussianFns, where Universal is 0.
 */
namespace PublisherBackend.PayrollManagement.Currency;

public enum DocumentType {
	Universal,
	RussianFns
}
