using Swaf.BizObj;

namespace Swaf
{
    /// <summary>
    /// What rule getCompanyFromDomainName answers for a request's url: the company that
    /// serves it, and whether the company was found from the url itself rather than by
    /// another way (such as a short name in the path).
    /// </summary>
    public class CompanyDomainInfo
    {
        public CompanyDomainInfo(IBizObj company, bool usingCompanyUrl)
        {
            Company = company;
            UsingCompanyUrl = usingCompanyUrl;
        }

        public IBizObj Company { get; set; }
        public bool UsingCompanyUrl { get; set; }
    }
}
