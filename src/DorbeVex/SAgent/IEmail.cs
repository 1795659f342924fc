/*
 * Email content: a settable subject and a body produced on demand by a method.
 */
namespace DorbeVex.SAgent
{
    public interface IEmail
    {
        string Subject { get; set; }

        string Body();
    }
}
