/*
 * Removes an installed program's traces from a Windows machine. It first deletes the same 39 file
 * names from three folders, then deletes its COM, Windows Installer and ModuleUsage registry keys.
 * Main runs these steps in a fixed order, and DeleteFiles and DeleteModuleUsage work from the same
 * list of names. DeleteRegs clears one Windows Installer product per call, using both its packed
 * and braced key forms. Each registry delete passes false, so a key that is already gone is
 * skipped, and a repeat run finds nothing further to remove.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DalvoTro
{
    class Program
    {
        /// <summary>
        /// Runs the file step, then the registry keys, then ModuleUsage. Only the file deletes have
        /// error handling. An exception from a DeleteSubKeyTree call, for instance when the process
        /// lacks rights to HKLM, is not caught in this class and stops Main before the calls after
        /// it.
        /// </summary>
        static void Main(string[] args)
        {
            // 0. files
            DeleteFiles("c:\\Program Files\\TELVOVIO\\");
            // Where this folder does not exist, each of the 39 deletes meets
            // DirectoryNotFoundException, which the nested File class ignores. Calling DeleteFiles
            // for both Program Files folders therefore costs only the attempts.
            DeleteFiles("c:\\Program Files (x86)\\TELVOVIO\\");
            DeleteFiles("c:\\Windows\\Downloaded Program Files\\");
            // The .inf is not in the shared list of names, so it needs its own call. Here File is
            // the nested class, not System.IO.File, because the nested type takes precedence over
            // the using import.
            File.Delete("c:\\Windows\\Downloaded Program Files\\TelvovioAXSecurity.inf");


            // 1. registry
            Registry.ClassesRoot.DeleteSubKeyTree("Telvovio.ActiveX.Security", false);
            // One CLSID GUID names three keys: the class registration, the current user's
            // Ext\Stats entry and the 32-bit Code Store Database distribution unit.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Classes\\CLSID\\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}", false);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Ext\\Stats\\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\WOW6432Node\\Microsoft\\Code Store Database\\Distribution Units\\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}", false);

            // One packed code is removed from the three UpgradeCodes locations. No braced form is
            // needed here because no Uninstall key is touched.
            Registry.ClassesRoot.DeleteSubKeyTree("Installer\\UpgradeCodes\\708DBA8B428CC9A4CA49F764A84A375D", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Classes\\Installer\\UpgradeCodes\\708DBA8B428CC9A4CA49F764A84A375D", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\708DBA8B428CC9A4CA49F764A84A375D", false);

            // The first argument is the Windows Installer packed form of the second. The first
            // three groups are reversed character by character, and each later byte has its two
            // hex digits swapped. For this pair, 8D708FB3 becomes 3BF807D8, 418A becomes A814,
            // 4A07 becomes 70A4, 9E86 becomes E968 and 2DFE8A332473 becomes D2EFA8334237. A new
            // pair must follow this rule or the packed keys will not match.
            DeleteRegs("3BF807D8A81470A4E968D2EFA8334237", "8D708FB3-418A-4A07-9E86-2DFE8A332473");
            DeleteRegs("9031D046F16837245A9BA465AE84161B", "640D1309-861F-4273-A5B9-4A56EA4861B1");
            DeleteRegs("4B761A0807F524E4097156429EF3472B", "80A167B4-5F70-4E42-9017-6524E93F74B2");
            DeleteRegs("C63D3D65815B78C4F882D6163F1770DB", "56D3D36C-B518-4C87-8F28-6D61F37107BD");
            DeleteRegs("0ED6F3E9035B6A643A22A19476F847F2", "9E3F6DE0-B530-46A6-A322-1A49678F742F");
            DeleteRegs("CB491480DA272C540AEE3DFBE9EFF9B1", "084194BC-72AD-45C2-A0EE-D3BF9EFE9F1B");
            DeleteRegs("6C7A903741BB2CB4E84A7687B7F46D05", "7309A7C6-BB14-4BC2-8EA4-67787B4FD650");
            DeleteRegs("0275EEAF9B654AB46B7CE175667A7526", "FAEE5720-56B9-4BA4-B6C7-1E5766A75762");

            DeleteRegs("886A26189E427D145942D8A24AE6859C", "8162A688-24E9-41D7-9524-8D2AA46E58C9");
            DeleteRegs("458654C151B79AF41A35C5B3DABBF2E7", "1C456854-7B15-4FA9-A153-5C3BADBB2F7E");
            DeleteRegs("5932A241871D57D42ADBA91B637F9BAC", "142A2395-D178-4D75-A2BD-9AB136F7B9CA");
            DeleteRegs("8575E250A2205214497C5F42CEC9AB80", "052E5758-022A-4125-94C7-F524EC9CBA08");
            DeleteRegs("597FF4012A2D4014086B5C8A836BFF6E", "104FF795-D2A2-4104-80B6-C5A838B6FFE6");
            DeleteRegs("4123570D3C24DE843ADA806F9FDA650B", "D0753214-42C3-48ED-A3AD-08F6F9AD56B0");
            DeleteRegs("117C6870698AB984293CC6D0A30591B3", "0786C711-A896-489B-92C3-6C0D3A50193B");
            DeleteRegs("043A025FB7FBBDB4D90C109AC781465D", "F520A340-BF7B-4BDB-9DC0-01A97C1864D5");
            DeleteRegs("5BA9EAC4C8A3B0E4C895E7CD0233DDD7", "4CAE9AB5-3A8C-4E0B-8C59-7EDC2033DD7D");
            DeleteRegs("D94D8B0067DB2AF4AB01513B6BD34846", "00B8D49D-BD76-4FA2-BA10-15B3B63D8464");
            DeleteRegs("5C655DEB079D92E49B41E82896CC7307", "BED556C5-D970-4E29-B914-8E8269CC3770");
            DeleteRegs("207062B71F0A70743B144FDEA9C5603E", "7B260702-A0F1-4707-B341-F4ED9A5C06E3");
            DeleteRegs("FFE81100B6CD95740B3F4F35FB019197", "00118EFF-DC6B-4759-B0F3-F453BF101979");
            DeleteRegs("E6B149990EF15134985CB5E24DAAF05D", "99941B6E-1FE0-4315-89C5-5B2ED4AA0FD5");
            DeleteRegs("036DE2131CA4BA54FB1FC662A1117FB7", "312ED630-4AC1-45AB-BFF1-6C261A11F77B");
            DeleteRegs("6C8810CB7FE4D474BACB23390065BC09", "BC0188C6-4EF7-474D-ABBC-32930056CB90");
            DeleteRegs("9D60A33189B03F34B892CE6FFCBA3012", "133A06D9-0B98-43F3-8B29-ECF6CFAB0321");
            DeleteRegs("F437D7BCA92E0464B936D43D78888BC9", "CB7D734F-E29A-4640-9B63-4DD38788B89C");
            DeleteRegs("9524FBB7538CBA745871318653889221", "7BBF4259-C835-47AB-8517-136835882912");
            DeleteRegs("DF28C9EBF8E9433418B5A7936FE687CD", "BE9C82FD-9E8F-4334-815B-7A39F66E78DC");
            DeleteRegs("4750C55D1B1560748AFB264A1080685B", "D55C0574-51B1-4706-A8BF-62A4010886B5");

            // Runs last, after all files and Installer keys are handled.
            DeleteModuleUsage();
        }

        /// <summary>
        /// Clears one product from Installer Features, Products and UpgradeCodes under HKCR and
        /// HKLM\SOFTWARE\Classes, and from the LocalSystem (S-1-5-18) UserData. Every path uses the
        /// packed code except the Uninstall entry, whose key name is the product code in braces.
        /// </summary>
        private static void DeleteRegs(string packedProductCode, string productCode)
        {
            Registry.ClassesRoot.DeleteSubKeyTree("Installer\\Features\\" + packedProductCode, false);
            Registry.ClassesRoot.DeleteSubKeyTree("Installer\\Products\\" + packedProductCode, false);
            Registry.ClassesRoot.DeleteSubKeyTree("Installer\\UpgradeCodes\\" + packedProductCode, false);

            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Classes\\Installer\\Features\\" + packedProductCode, false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Classes\\Installer\\Products\\" + packedProductCode, false);

            // For the first call in Main this is Uninstall\{8D708FB3-418A-4A07-9E86-2DFE8A332473}.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{" + productCode + "}", false);

            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\" + packedProductCode, false);
            // Here the packed code is a subkey beneath one fixed component key. The next line
            // removes a key with that name directly at the Components level.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\93472AE4452C39C4992F9705D851296C\\" + packedProductCode, false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\" + packedProductCode, false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\" + packedProductCode, false);
        }

        /// <summary>
        /// Builds one ModuleUsage key per file name and removes it from the explicit WOW6432Node
        /// path.
        /// </summary>
        private static void DeleteModuleUsageForFile(string file)
        {
             Registry.LocalMachine.DeleteSubKeyTree(
                "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\ModuleUsage\\C:/Windows/Downloaded Program Files/" + file, false);
        }
        /// <summary>
        /// Holds the same 39 names, in the same order, as DeleteFiles. A name added to one list
        /// belongs in the other, so that each file and its usage entry are removed together.
        /// </summary>
        private static void DeleteModuleUsage()
        {
            DeleteModuleUsageForFile("Ionic.Zip.dll");
            DeleteModuleUsageForFile("Telvovio.General.dll");
            DeleteModuleUsageForFile("Telvovio.Security.Service.dll");
            DeleteModuleUsageForFile("Telvovio.DocConv.Common.dll");
            DeleteModuleUsageForFile("Telvovio.DocConv.WSClient.dll");
            DeleteModuleUsageForFile("Telvovio.Support.Sign.dll");
            DeleteModuleUsageForFile("SecureBlackbox.dll");
            DeleteModuleUsageForFile("SecureBlackbox.ASiC.dll");
            DeleteModuleUsageForFile("SecureBlackbox.DC.dll");
            DeleteModuleUsageForFile("SecureBlackbox.DCPKI.dll");
            DeleteModuleUsageForFile("SecureBlackbox.HTTP.dll");
            DeleteModuleUsageForFile("SecureBlackbox.HTTPCommon.dll");
            DeleteModuleUsageForFile("SecureBlackbox.LDAP.dll");
            DeleteModuleUsageForFile("SecureBlackbox.Mail.dll");
            DeleteModuleUsageForFile("SecureBlackbox.MIME.dll");
            DeleteModuleUsageForFile("SecureBlackbox.PDF.dll");
            DeleteModuleUsageForFile("SecureBlackbox.PGP.dll");
            DeleteModuleUsageForFile("SecureBlackbox.PKI.dll");
            DeleteModuleUsageForFile("SecureBlackbox.PKIPDF.dll");
            DeleteModuleUsageForFile("SecureBlackbox.SFTP.dll");
            DeleteModuleUsageForFile("SecureBlackbox.SFTPCommon.dll");
            DeleteModuleUsageForFile("SecureBlackbox.SSHClient.dll");
            DeleteModuleUsageForFile("SecureBlackbox.SSLClient.dll");
            DeleteModuleUsageForFile("SecureBlackbox.SSLCommon.dll");
            DeleteModuleUsageForFile("SecureBlackbox.XML.dll");
            DeleteModuleUsageForFile("SecureBlackbox.XMLSecurity.dll");
            DeleteModuleUsageForFile("SecureBlackbox.ZIP.dll");
            DeleteModuleUsageForFile("Newtonsoft.Json.dll");
            DeleteModuleUsageForFile("NLog.dll");
            DeleteModuleUsageForFile("ICAVerifyClientNET.dll");
            DeleteModuleUsageForFile("RSeC.NET.dll");
            DeleteModuleUsageForFile("Microsoft.IdentityModel.Logging.dll");
            DeleteModuleUsageForFile("Microsoft.IdentityModel.Tokens.dll");
            DeleteModuleUsageForFile("System.IdentityModel.Tokens.Jwt.dll");
            DeleteModuleUsageForFile("FreeSerif.ttf");
            DeleteModuleUsageForFile("FreeSerif.ctg");
            DeleteModuleUsageForFile("FreeSerif.ufm");
            DeleteModuleUsageForFile("FreeSerif.w");
            DeleteModuleUsageForFile("Telvovio.ActiveX.Security.dll");
        }

        /// <summary>
        /// Builds each path by plain concatenation, so basePath must end in a backslash, as all
        /// three callers' paths do. Each delete handles its own failure in the nested File class,
        /// so one locked file does not stop the rest of the list.
        /// </summary>
        private static void DeleteFiles(string basePath)
        {
            try
            {
                File.Delete(basePath + "Ionic.Zip.dll");
                File.Delete(basePath + "Telvovio.General.dll");
                File.Delete(basePath + "Telvovio.Security.Service.dll");
                File.Delete(basePath + "Telvovio.DocConv.Common.dll");
                File.Delete(basePath + "Telvovio.DocConv.WSClient.dll");
                File.Delete(basePath + "Telvovio.Support.Sign.dll");
                File.Delete(basePath + "SecureBlackbox.dll");
                File.Delete(basePath + "SecureBlackbox.ASiC.dll");
                File.Delete(basePath + "SecureBlackbox.DC.dll");
                File.Delete(basePath + "SecureBlackbox.DCPKI.dll");
                File.Delete(basePath + "SecureBlackbox.HTTP.dll");
                File.Delete(basePath + "SecureBlackbox.HTTPCommon.dll");
                File.Delete(basePath + "SecureBlackbox.LDAP.dll");
                File.Delete(basePath + "SecureBlackbox.Mail.dll");
                File.Delete(basePath + "SecureBlackbox.MIME.dll");
                File.Delete(basePath + "SecureBlackbox.PDF.dll");
                File.Delete(basePath + "SecureBlackbox.PGP.dll");
                File.Delete(basePath + "SecureBlackbox.PKI.dll");
                File.Delete(basePath + "SecureBlackbox.PKIPDF.dll");
                File.Delete(basePath + "SecureBlackbox.SFTP.dll");
                File.Delete(basePath + "SecureBlackbox.SFTPCommon.dll");
                File.Delete(basePath + "SecureBlackbox.SSHClient.dll");
                File.Delete(basePath + "SecureBlackbox.SSLClient.dll");
                File.Delete(basePath + "SecureBlackbox.SSLCommon.dll");
                File.Delete(basePath + "SecureBlackbox.XML.dll");
                File.Delete(basePath + "SecureBlackbox.XMLSecurity.dll");
                File.Delete(basePath + "SecureBlackbox.ZIP.dll");
                File.Delete(basePath + "Newtonsoft.Json.dll");
                File.Delete(basePath + "NLog.dll");
                File.Delete(basePath + "ICAVerifyClientNET.dll");
                File.Delete(basePath + "RSeC.NET.dll");
                File.Delete(basePath + "Microsoft.IdentityModel.Logging.dll");
                File.Delete(basePath + "Microsoft.IdentityModel.Tokens.dll");
                File.Delete(basePath + "System.IdentityModel.Tokens.Jwt.dll");
                File.Delete(basePath + "FreeSerif.ttf");
                File.Delete(basePath + "FreeSerif.ctg");
                File.Delete(basePath + "FreeSerif.ufm");
                File.Delete(basePath + "FreeSerif.w");
                File.Delete(basePath + "Telvovio.ActiveX.Security.dll");
            }
            catch(Exception e)
            {
                // Trace output goes to trace listeners, not to the console, unlike the messages
                // written by the nested File class.
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        // Every File.Delete in Program comes here: a file that cannot be deleted is reported
        // and the program ends with exit code 1, while the files after it are still deleted.
        private static class File
        {
            /// <summary>
            /// Returns normally in every case, so a caller never has to handle an exception from a
            /// delete.
            /// </summary>
            public static void Delete(string path)
            {
                try
                {
                    // A missing file inside an existing folder needs no catch, because
                    // System.IO.File.Delete returns without error when the file does not exist.
                    System.IO.File.Delete(path);
                }
                catch (DirectoryNotFoundException)
                {
                    // a folder that is not there holds nothing to delete
                }
                catch (Exception e)
                {
                    // Writes to standard error, so these messages stay apart from any standard
                    // output.
                    Console.Error.WriteLine(e.Message);
                    // Main returns void, so this value becomes the process exit code. Nothing
                    // resets it, so later successful deletes leave it at 1.
                    Environment.ExitCode = 1;
                }
            }
        }
    }
}
