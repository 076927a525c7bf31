// Stand-in for Talrenia.Common.Models, which no registry here serves: the email template as the
// grid reads it.
namespace Talrenia.Common.Models
{
    public interface IEmailTemplate<TKey>
    {
        TKey IDEmailTemplate { get; }

        string Title { get; }

        string Subject { get; }

        string Description { get; }

        string EmailTemplateType { get; }

        bool Active { get; }
    }
}
