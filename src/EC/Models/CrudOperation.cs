/*
 * Kinds of change recorded with each entry inserted into a history repository.
 */
namespace EC.Models
{
    public enum CrudOperation {
        Create,
        Update,
        Delete
    }
}
