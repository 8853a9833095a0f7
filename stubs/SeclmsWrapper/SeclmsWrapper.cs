// Stand-in for the GSBN LMS SDK (the maker's native LMS library and its .NET wrapper), which can't be had here.
// Update query: GET <LMS URL>?productId=<id>&extension=<ext>&version=<installed>; the gateway answers
// "none", or three lines: version, download URL, summary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace com.sec.gsbn.lms.sdk.wrapper
{
    public enum secLms_ErrorCode
    {
        LMS_ERR_SUCCESS = 0,
        LMS_ERR_NOT_EXIST,
        LMS_ERR_FILE,
        LMS_ERR_GATEWAY
    }

    public struct secLms_Manager
    {
        public string LmsUrl;
        public string ActKey;
    }

    public static class SeclmsWrapper
    {
        private static List<string> errorStack = new List<string>();

        public static void secLms_init()
        {
            errorStack = new List<string>();
        }

        public static void secLms_clean()
        {
            errorStack.Clear();
        }

        public static int secLms_Manager_init(ref secLms_Manager manager)
        {
            manager = new secLms_Manager();
            return (int)secLms_ErrorCode.LMS_ERR_SUCCESS;
        }

        public static void secLms_Manager_clean(ref secLms_Manager manager)
        {
            secLms_Manager_init(ref manager);
        }

        public static int secLms_Manager_setLmsUrl(ref secLms_Manager manager, string url)
        {
            manager.LmsUrl = url;
            return (int)secLms_ErrorCode.LMS_ERR_SUCCESS;
        }

        public static int secLms_Manager_loadFromFile(ref secLms_Manager manager, string path)
        {
            try
            {
                manager.ActKey = File.ReadAllText(path);
                return (int)secLms_ErrorCode.LMS_ERR_SUCCESS;
            }
            catch (Exception error)
            {
                return pushError(secLms_ErrorCode.LMS_ERR_FILE, "secLms_Manager_loadFromFile: " + error.Message);
            }
        }

        public static int secLms_Manager_checkUpdate_noneActKey(ref secLms_Manager manager, string productId, string extension, string version, ref IntPtr pVersion, ref IntPtr pUrl, ref IntPtr pSummary)
        {
            string query = "?productId=" + Uri.EscapeDataString(productId) + "&extension=" + Uri.EscapeDataString(extension) + "&version=" + Uri.EscapeDataString(version);
            try
            {
                using (WebResponse response = WebRequest.Create(manager.LmsUrl + query).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string[] lines = reader.ReadToEnd().Split(new[] { '\n' }, 3);
                    if (lines[0] == "none")
                    {
                        return (int)secLms_ErrorCode.LMS_ERR_NOT_EXIST;
                    }
                    if (lines.Length < 3)
                    {
                        throw new InvalidDataException("bad answer from the gateway: " + lines[0]);
                    }
                    pVersion = Marshal.StringToCoTaskMemAnsi(lines[0]);
                    pUrl = Marshal.StringToCoTaskMemAnsi(lines[1]);
                    pSummary = Marshal.StringToCoTaskMemAnsi(lines[2]);
                    return (int)secLms_ErrorCode.LMS_ERR_SUCCESS;
                }
            }
            catch (Exception error)
            {
                return pushError(secLms_ErrorCode.LMS_ERR_GATEWAY, "secLms_Manager_checkUpdate_noneActKey: " + error.Message);
            }
        }

        public static void secLms_free(IntPtr pointer)
        {
            Marshal.FreeCoTaskMem(pointer);
        }

        public static IntPtr secLms_ErrorStack_dump()
        {
            string errors = string.Join(Environment.NewLine, errorStack);
            Console.Error.WriteLine(errors);
            return Marshal.StringToCoTaskMemAnsi(errors);
        }

        private static int pushError(secLms_ErrorCode code, string message)
        {
            errorStack.Add(message);
            return (int)code;
        }
    }
}
