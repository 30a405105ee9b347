using System.Security.AccessControl;

namespace Brinefen.Pal.Windows.Security
{
    /// <summary>
    /// Serves as a wrapper for the RegistrySecurity class.
    /// </summary>
    public interface IRegistrySecurity
    {
        string GetSecurityDescriptorSddlForm(AccessControlSections includeSections);

        void SetSecurityDescriptorSddlForm(string sddlForm);
    }
}
