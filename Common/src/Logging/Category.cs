/*
 * Log categories with explicit values 1 to 7, so zero is not defined.
 */
namespace Common.Logging {
    public enum Category {
        Uploads = 1,
        Classes = 2,
        LiveBoard = 3,
        Files = 4,
        Belts = 5,
        Receiver = 6,
        Settings = 7
    }
}
