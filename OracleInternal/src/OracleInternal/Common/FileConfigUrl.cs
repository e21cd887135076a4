/*
 * Resolves a config-file URL to a concrete file path and wraps the result in a FileConfigUrl for
 * the file-based configuration provider. Parse splits the URL and reads the key and TNS_ADMIN
 * options. It then either takes an absolute path as given, or searches a fixed order of
 * directories for a relative name and stops at the first hit. Each directory that was tried
 * without success is recorded, and when the search fails every recorded entry goes through the UNC
 * check. Errors during resolution surface as an ArgumentException for an invalid URL, and a
 * resolved path is traced when config tracing is on. The instance keeps the resolved path as its
 * config name together with the file name, origin, key and URL TNS_ADMIN, and CompareUrl checks
 * all of these.
 */
using LANLADOR.Configuration;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.IO;

/*******************************************************
 *  File Location : 
    
 * 1) EZ-Connect : config-file:///<<Path to file>>/<<FileName>>?key=<<KeyValue>>
(Example : config-file:///Users/HR/Services/eztest.ora?key=prod)

 * 2) TNS : 

 *   a) 'config-file://<<FileName>>?key=<<KeyValue>>&TNS_ADMIN=<<TNS_ADMIN>>'
<<TNS_ADMIN>> can be passed as a URL parameter or defined as part of
 OracleConfiguration ( TNS_ADMIN )

 *  b) 'config-file://<<FileName>>?key=<<KeyValue>>'
search File in TNS_ADMIN through order
 1.Current Working directory
 2.TNS_ADMIN property of Connection Object
 3.TNS_ADMIN URL Parameter
 4.Static TNS_ADMIN setting via OracleConfiguration class
 5.TNS_ADMIN OS Env Variable
 6. %ORACLE_HOME%\network\admin 
  ********************************************************************/

namespace OracleInternal.Common
{
    /// <summary>
    /// Specific Implementation to FILE based Source ( configured Path and File )
    /// </summary>
    internal class FileConfigUrl : ConfigUrl
    {
        /// <summary>
        /// Replaced in the constructor; m_urlTnsAdmin becomes null there when the URL had no
        /// TNS_ADMIN option.
        /// </summary>
        protected string m_fileName = string.Empty;
        protected string m_fileOrigin = string.Empty;
        protected string m_urlTnsAdmin = string.Empty;
    
        internal static string[] UrlKeyParamList;
        internal static string[] UrlAcceptableParamList;
        internal static string[] UrlAuthParamList;
        internal static string[] UrlSecurityAuthParamList;
        
        static FileConfigUrl()
        {
            // The key options are the common key and TNS_ADMIN. The acceptable list is a separate
            // array holding the same two names, and both auth lists are empty because a file
            // source takes no credentials.
            UrlKeyParamList = (new string[] { ProviderUrl.COMMON_KEY_PARAM, "TNS_ADMIN" });
            UrlAcceptableParamList = new string[UrlKeyParamList.Length];
            UrlKeyParamList.CopyTo(UrlAcceptableParamList, 0);
            UrlAuthParamList = new string[] { /* no auth for File Provider */};
            UrlSecurityAuthParamList = new string[] { /* no auth for File Provider */};
        }

        //  Create and Parse the Connection String
        internal static FileConfigUrl Parse(string userProvidedConnStr, UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering, string connTnsAdminInternal)
        {
            // Pull out each part of the URI
            string urlSource;
            string urlParams;
            string userUrlSource;
            OracleOpaqueString urlSecureOptions;

            ProviderUrl.ExtractUrlInfo(UrlProviderType.File, userProvidedConnStr,
                                          out urlSource, out urlParams, out userUrlSource, out urlSecureOptions);

            if (String.IsNullOrWhiteSpace(urlSource))
            {
                throw new ArgumentException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, "config-file://...."));
            }

            // Get the parameters key-value pairs
            Dictionary<string, string> keyVals;
            Dictionary<string, object> authParameterVals;

            ProviderUrl.ParseUrlOptions(urlSource, urlParams,
                        UrlKeyParamList, UrlAuthParamList, UrlSecurityAuthParamList, UrlAcceptableParamList,
                                  out keyVals, out authParameterVals);

            // Stays null when the option is absent, which skips the third search step.
            string urlTnsAdmin = null;
            if (keyVals.ContainsKey("TNS_ADMIN"))
            {
                urlTnsAdmin = keyVals["TNS_ADMIN"];
            }

            string filePath = null;
            string fileOrigin = null;
            string fileSearchPath = null;

            // Copy and Store all searched Paths in an Array to check them for UNC access
            string[] allTriedPaths = new string[7];

            try
            {
                // EZ-Connect : config-file:///some_path/objTest.ora?key=test 
                string urlSourcePath = urlSource.Trim();

                // Path.IsPathFullyQualified is true for rooted forms such as /Users/HR/eztest.ora
                // or C:\cfg\eztest.ora. A bare name like eztest.ora, or a drive-relative
                // C:eztest.ora, goes through the directory search instead.
                if ( !Path.IsPathFullyQualified(urlSourcePath) )
                {
                    // 1. First preference, check for Local working directory if not FullyQualified ( Eg. config-file://eztest.ora?key=test )
                    fileSearchPath = ConfigBaseClass.s_appDir;
                    // Every step calls GetFilePath the same way with only the directory changed,
                    // and a null or empty result counts as not found there.
                    filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                    if ( !String.IsNullOrEmpty(filePath) )
                    { 
                        // Found in EZConnect Location
                        fileOrigin = "current working directory";
                    }
                    else
                    {
                        // Recorded only after the first attempt misses, so a file found in the
                        // application directory leaves the array untouched.
                        allTriedPaths[0] = fileSearchPath;

                        // 2. Second Preference, ConnectionString - TNS_ADMIN parameter ( OracleConnection.TnsAdmin via Connection String  )
                        if (String.IsNullOrEmpty(connTnsAdminInternal) == false)
                        {
                            fileSearchPath = connTnsAdminInternal;
                            filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                            if ( !String.IsNullOrEmpty(filePath) )
                            {
                                // Found, finish looking around for file path
                                fileOrigin = "OracleConnection.TnsAdmin";
                            }
                            else
                            {
                                // Store Path in Array
                                allTriedPaths[1] = fileSearchPath;
                            }
                        }

                        // 3.Third Preference, URL TNS_ADMIN parameter
                        if (String.IsNullOrEmpty(filePath) && String.IsNullOrEmpty(urlTnsAdmin) == false)
                        {
                            fileSearchPath = urlTnsAdmin;
                            filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                            if (!String.IsNullOrEmpty(filePath))
                            {
                                // Found, finish looking around for file path
                                fileOrigin = "URL's 'TNS_ADMIN'";
                            }
                            else
                            {
                                // Store Path in Array
                                allTriedPaths[2] = fileSearchPath;
                            }
                        }

                        // 4.Fourth Preference, Config or App.Config OracleConfiguration.TnsAdmin
                        if (String.IsNullOrEmpty(filePath) && !String.IsNullOrEmpty(Oracle.ManagedDataAccess.Client.OracleConfiguration.TnsAdmin))
                        {
                            fileSearchPath = Oracle.ManagedDataAccess.Client.OracleConfiguration.TnsAdmin;
                            filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                            if (!String.IsNullOrEmpty(filePath))
                            {
                                // Found, finish looking around for file path
                                fileOrigin = "OracleConfiguration.TnsAdmin / App.Config's TnsAdmin";
                            }
                            else
                            {
                                // Store Path in Array
                                allTriedPaths[3] = fileSearchPath;
                            }
                        }

                        // 5.Fifth Preference - OS Environment setting
                        if (String.IsNullOrEmpty(filePath))
                        {
                            // Runs whenever nothing has been found yet, whether or not the
                            // environment variable is set, so the value passed here and stored in
                            // the array may be null.
                            fileSearchPath = Environment.GetEnvironmentVariable("TNS_ADMIN");
                            filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                            if (!String.IsNullOrEmpty(filePath))
                            {
                                // Found, finish looking around for file path
                                fileOrigin = "TNS_ADMIN Environment Variable";
                            }
                            else
                            {
                                // Store Path in Array
                                allTriedPaths[4] = fileSearchPath;
                            }
                        }

                        // 6.Sixth Preference ( ORACLE_HOME_DIR\network\admin )
                        if (String.IsNullOrEmpty(filePath) && !String.IsNullOrWhiteSpace(ProviderConfig.OracleHome))
                        {
                            // Path.Combine builds <home>/network/admin with the platform's
                            // separator.
                            fileSearchPath = Path.Combine(ConfigBaseClass.m_OracleHome, "network", "admin");

                            filePath = ProviderConfig.GetFilePath(OraFiles.Ldap, fileSearchPath, urlSourcePath, false);

                            if (!String.IsNullOrEmpty(filePath))
                            {
                                // Found, finish looking around for file path
                                fileOrigin = "%ORACLE_HOME%" + Path.DirectorySeparatorChar + "network" + Path.DirectorySeparatorChar + "admin";
                            }
                            else
                            {
                                // Store Path in Array
                                allTriedPaths[6] = fileSearchPath;
                            }
                        }
                    }

                    // A found file is expanded with GetFullPath, so the stored config name is
                    // absolute rather than relative to the current directory.
                    if (!String.IsNullOrEmpty(filePath))
                    {
                        // File Exists
                        filePath = System.IO.Path.GetFullPath(filePath);
                    }
                    else
                    {
                        // File Not found, check UNC access along Paths in Array
                        foreach (string path in allTriedPaths)
                        {
                            // After the loop, unless a check throws, filePath is still empty, and
                            // the test after the finally block turns that into an
                            // ArgumentException.
                            HelperClass.CheckForUncFilePath(path, "config-file://... ConnectionString", false, true);
                        }
                    }
                }
                else
                {
                    // check for UNC in basePath
                    HelperClass.CheckForUncFilePath(urlSourcePath, "config-file://... ConnectionString", false, true);
                    filePath = Path.GetFullPath(urlSourcePath);
                    fileOrigin = "URL's absolute path";
                }
            }
            catch (Exception e)
            {
                // Any failure in resolution, including one raised by a UNC check, becomes an
                // invalid-URL ArgumentException that keeps the original as its inner exception.
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, urlSource), e);
            }
            finally
            {
                // Trace Level 5 : print full-path of the Config file
                if (ProviderConfig.m_bTraceLevelConfig && !string.IsNullOrEmpty(filePath))
                {
                    // This sits in finally, so it also runs while an exception is propagating, but
                    // only when a path was obtained. The origin text names the search step that
                    // produced the path.
                    if (!String.IsNullOrEmpty(fileOrigin))
                    {
                        Trace.Write(
                              OracleTraceLevel.Config,
                              OracleTraceTag.URLProv,
                              OracleTraceClassName.FileConfigProvider,
                              OracleTraceFuncName.Parse, "FilePath : " + filePath + " ( From " + fileOrigin + " location)");
                    }
                    else
                    {
                        Trace.Write(
                               OracleTraceLevel.Config,
                               OracleTraceTag.URLProv,
                               OracleTraceClassName.FileConfigProvider,
                               OracleTraceFuncName.Parse, "FilePath : " + filePath + " ( Not found in all locations)");
                    }
                }
            }
            
            // Get the out values.
            string urlFileName;
            try
            {
                // The UNC check is repeated on the raw source before the file name is taken from
                // it. Failures here are reported as an invalid value rather than an invalid URL.
                HelperClass.CheckForUncFilePath(urlSource, "config-file://... ConnectionString", false, true);
                // Path.GetFileName keeps the text after the last separator:
                // /Users/HR/Services/eztest.ora gives eztest.ora, and a source ending in a
                // separator gives an empty name.
                urlFileName = Path.GetFileName(urlSource);
            }
            catch (Exception e)
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, urlSource), e);
            }

            // Reached with an empty filePath when the relative search found nothing in any
            // directory, or with an empty name for a source that ends in a separator.
            if (String.IsNullOrWhiteSpace(filePath) || String.IsNullOrWhiteSpace(urlFileName))
            {
                throw new ArgumentException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, urlSource));
            }

            // Determine the key that was supplied
            string connKey = null;
            // connKey stays null when no key option was given.
            if (keyVals.ContainsKey(ProviderUrl.COMMON_KEY_PARAM))
            {
                connKey = keyVals[ProviderUrl.COMMON_KEY_PARAM];
            }

            if (keyVals.ContainsKey(ProviderUrl.COMMON_KEY_PARAM))
            {
                connKey = keyVals[ProviderUrl.COMMON_KEY_PARAM];
            }

            // filePath goes in as the configName argument of the ConfigUrl base and is what
            // CompareUrl checks as m_configName.
            return new FileConfigUrl(userProvidedConnStr, userUrlSource, urlSecureOptions, filePath, 
                        urlFileName, fileOrigin, connKey, urlTnsAdmin, authParameterVals, 
                                requestType, bRemoteConfigurationFiltering);
        } 

        /// <summary>
        /// The two trailing base arguments are fixed to false and null for file sources.
        /// </summary>
        internal FileConfigUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions,
                                       string configName, string fileName, string fileOrigin, string connKey, string urlTnsAdmin,
                                       Dictionary<string, object> authParameters, UrlProviderRequestType requestType, bool bFiltering
                      ) : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions, configName, 
                                        connKey, authParameters, requestType, bFiltering, false, null)
        {
            m_providerType = UrlProviderType.File;

            m_fileName = fileName;
            m_fileOrigin = fileOrigin;
            m_connKey = connKey;
            m_urlTnsAdmin = urlTnsAdmin;
        }
        
        internal string FileName { get { return m_fileName; } }
        internal string FileOrigin { get { return m_fileOrigin; } }
        internal string UrlTnsAdmin { get { return m_urlTnsAdmin; } }

        /// <summary>
        /// No auth part is appended because file sources take no credentials. For example, source S
        /// with key prod gives S?&lt;COMMON_KEY_PARAM&gt;=prod.
        /// </summary>
        protected override string GetSecureUrlStr()
        {
            string s = m_userProvidedUrlSource;

            if (!String.IsNullOrEmpty(m_connKey))
            {
                s = string.Format("{0}{1}{2}={3}", s, '?', COMMON_KEY_PARAM, m_connKey);
            }

            return s;
        }

        /// <summary>
        /// Two URLs match only when file name, resolved path, key and URL TNS_ADMIN are all equal
        /// under String.Compare. So the same file name found through different directories counts
        /// as a different URL.
        /// </summary>
        protected override bool CompareUrl(ProviderUrl otherConfigUrl)
        {
            FileConfigUrl otherFileConfigUrl = (FileConfigUrl)otherConfigUrl;

            if (String.Compare(m_fileName, otherFileConfigUrl.m_fileName) != 0)
            {
                return false;
            }

            if (String.Compare(m_configName, otherFileConfigUrl.m_configName) != 0)
            {
                return false;
            }

            if (String.Compare(m_connKey, otherFileConfigUrl.m_connKey) != 0)
            {
                return false;
            }

            if (String.Compare(m_urlTnsAdmin, otherFileConfigUrl.m_urlTnsAdmin) != 0)
            {
                return false;
            }

            // Both lists passed here are empty for the file provider.
            return CompareAuthParameters(UrlAuthParamList, UrlSecurityAuthParamList, otherConfigUrl.AuthParameters);
        }
    }
}
