/*
 * Holds six string properties, a license limit and five per-feature values, with no logic of its
 * own.
 */
using System.Security.Cryptography;

namespace QUALARA
{
    public class LicenseInfo
    {
        public string License_Limit { get; set; }
        public string Upload_files { get; set; }
        public string CallApi { get; set; }
        public string Download_report { get; set; }
        public string Send_mail { get; set; }

        public string Send_Message { get; set; }

    }


}
