/*
 * Keeps the process-wide list of API keys, stored as JSON in a DPAPI-encrypted file in the shared
 * application folder, and answers create, revoke and credential-check calls against it. Each
 * public call first runs Initialize, which loads the file once into m_keys. If loading fails,
 * m_keys stays null, every call returns a not-initialized error, and the next call retries the
 * load. Every change is written back by re-encrypting the whole serialized collection, and
 * registered callbacks are told about new keys and successful authorizations. The deeplink path
 * builds a key through CreateNewKey, posts it to the host named in the link, and revokes it again
 * if publishing fails.
 */
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Network;


namespace Companion
{
    //==========================================================================

    public class SecretManager
    {
        //----------------------------------------------------------------------

        public static SecretManager Instance => m_instance.Value;

        //----------------------------------------------------------------------

        // Declaring this member in such funct,on enables lazy instantiation of "SecretManager"
        private static readonly Lazy<SecretManager> m_instance = new Lazy<SecretManager>(() => new SecretManager());
        /// <summary>
        /// Null until a load succeeds. It stays null after a failed decrypt or parse, so the next
        /// call tries the load again instead of treating the store as empty.
        /// </summary>
        private KeyCollections? m_keys;
        /// <summary>
        /// The single file holding all keys. It is rewritten in full on each change rather than
        /// appended to.
        /// </summary>
        private readonly File m_container;
        /// <summary>
        /// Run in registration order with each key that CreateNewKey has just persisted.
        /// </summary>
        private readonly List<Action<ApiKey>> m_onCreateCallbacks;
        /// <summary>
        /// Run after each successful CheckIsAuthorized with a field-by-field copy of the key, so
        /// listeners cannot alter the stored entry through it.
        /// </summary>
        private readonly List<Action<ApiKey>> m_onChangeCallbacks;

        //----------------------------------------------------------------------

        private SecretManager()
        {
            m_keys = null;
            // Only the path is built here. The file is read lazily by Initialize.
            m_container = new File($"{ApplicationRegistry.GetSharedFolder().Path}/keys.sec");
            m_onCreateCallbacks = [];
            m_onChangeCallbacks = [];
        }

        //----------------------------------------------------------------------

        private void Initialize()
        {
            // Once m_keys is set, later calls skip all file access.
            if (m_keys is null)
            {
                if (m_container.Exists())
                {
                    // A decrypt failure leaves m_keys null, which every caller reports as not
                    // initialized.
                    Result<byte[]> fileContent = m_container.DecryptDPAPI();

                    if (fileContent.Ok())
                    {
                        // The decrypted bytes are UTF-8 JSON of the whole collection, the same
                        // form the write paths produce with Serialize.
                        Result<KeyCollections> collections = JSON.Unserialize<KeyCollections>(System.Text.Encoding.UTF8.GetString(fileContent.Value));

                        if (collections.Ok())
                        {
                            m_keys = collections.Value;
                        }
                        else
                        {
                            Logger.ERR($"Failure while unserializing the key collection from the secured file: {collections}");
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure in decoding the secured file: {fileContent}");
                    }
                }
                else
                {
                    // A missing file means there are no keys yet, so the store starts empty.
                    // Nothing is written until a key is created or changed.
                    m_keys = new KeyCollections { Content = [] };
                }
            }
        }

        //----------------------------------------------------------------------
        // API
        //----------------------------------------------------------------------

        internal Result<List<ApiKey>> GetKeys()
        {
            // Default result, returned unchanged when loading failed.
            Result<List<ApiKey>> ret = Error.AAERROR_NOT_INITIALIZED;

            Initialize();
            if (m_keys is not null)
            {
                ret = m_keys.Content;
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public Result<ApiKey> CreateNewKey(string name)
        {
            Result<ApiKey> ret = Error.AAERROR_NOT_INITIALIZED;

            Initialize();
            if (m_keys is not null)
            {
                // Names are unique per store. The match uses ordinary string equality, which is
                // exact and case-sensitive, so "a" and "A" are different keys.
                ApiKey? existingKey = m_keys.Content.Find(key => key.Name == name);
                if (existingKey is null)
                {
                    // The access key is 16 random bytes (24 Base64 characters) and the secret key
                    // is 32 random bytes (44 Base64 characters), both from the cryptographic RNG.
                    // The creation time is local time, formatted as a string in the current
                    // culture.
                    var newKey = new ApiKey
                    {
                        Name = name,
                        AccessKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
                        SecretKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
                        Creationtimestamp = DateTime.Now.ToString(),
                        LastUsageTimestamp = "Not Yet"
                    };

                    // The key is added in memory before persisting so that the serialized
                    // collection includes it.
                    m_keys.Content.Add(newKey);
                    // The whole collection is serialized, encrypted and rewritten, not just the
                    // new entry.
                    Result<_> store = m_container.EncryptDPAPI(System.Text.Encoding.UTF8.GetBytes(m_keys.Serialize()));
                    if (store.Ok())
                    {
                        ret = newKey;
                        // Create callbacks run only after the write succeeded, and they receive
                        // the same instance that is stored in the list.
                        m_onCreateCallbacks.ForEach(action => action.Invoke(newKey));
                    }
                    else
                    {
                        Logger.ERR($"Failure while storing the newly generated API Key (which will be dropped for safety): {store}");
                    }

                    // Any storage failure is reported as the generic AAERROR instead of the
                    // storage error itself.
                    if (ret.Err())
                    {
                        ret = Error.AAERROR;
                    }
                }
                else
                {
                    // Duplicate name: no key is generated and nothing is written.
                    ret = Error.AAERROR_ALREADY_EXIST;
                }
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public async Task CreateNewKeyFromDeepLink(string deeplink)
        {
            // This method will generate a new key using the passed deeplink. If it succeeds, a POST message
            // will be sent to ZaldaLor to add this new key directly. If it succeeds, the key will then be added
            // to the known list and be available to the Web API service.
            // One should note on the URI format of the deeplinks : zaldalor-connect://192.168.1.94:72001/fbruh3FKAPjfioz
            //                                                      \------- N/A --------/\--URI---/\-token--/

            // Manual check for result tracking because some 'await' are used directly from here.
            if (Uri.TryCreate(deeplink, UriKind.Absolute, out Uri? uri) && uri != null)
            {
                // Host is taken without the port. For a link whose path is /abc, the token becomes
                // abc, and the port is appended below only when it is not the default for the
                // link's scheme.
                string ipAddress = uri.Host;
                // Trim strips every leading and trailing slash, so a path of /abc/ also yields
                // abc. Inner slashes in a deeper path are kept.
                string token = uri.AbsolutePath.Trim('/');
                // IsDefaultPort is judged against the link's own scheme, while the base URI built
                // below always uses plain http.
                if (!uri.IsDefaultPort)
                {
                    ipAddress += $":{uri.Port}";
                }

                Initialize();
                if (m_keys is not null)
                {
                    bool found = false;
                    int index = 0;

                    // Tries names with increasing indexes until one is unused. With N keys, at
                    // most N of the N+1 indexes 0..N can be taken, so a free one exists within the
                    // bound. Example: with prefix-0 and prefix-2 stored, index 0 is taken and
                    // index 1 is used.
                    while (!found && (index <= m_keys.Content.Count || m_keys.Content.Count == 0))
                    {
                        string keyName = $"ZaldaLor-{index}";
                        ApiKey? existingKey = m_keys.Content.Find(key => key.Name == keyName);

                        if (existingKey is null)
                        {
                            // CreateNewKey already persists the key and fires the create callbacks
                            // before anything is sent to the peer.
                            Result<ApiKey> newKey = CreateNewKey(keyName);
                            if (newKey.Ok())
                            {
                                using HTTPClient http = new HTTPClient();
                                // The peer is always reached over plain http at the address taken
                                // from the link.
                                Result<_> localResult = http.SetBaseURI($"http://{ipAddress}");
                                if (localResult.Ok())
                                {
                                    using HTTPRequest request = new HTTPRequest();
                                    // The request body is the full key, including its secret.
                                    request.SetContent(newKey.Value);
                                    // The path segment of the link travels as a bearer token in
                                    // the Authorization header.
                                    localResult = request.AddHeaders(("Authorization", $"Bearer {token}"));
                                    Result<HTTPResponse> response;
                                    // The assignment sits inside the condition, so the POST runs
                                    // only if the header was added. When the header step fails,
                                    // response is never assigned or read.
                                    if (localResult.Ok() && (response = await http.POST(request)).Ok())
                                    {
                                        if (response.Value.WasSuccessful())
                                        {
                                            Logger.INF($"Brand new API Key [{keyName}] generated and published to ZaldaLor from a DeepLink trigger");
                                        }
                                        else
                                        {
                                            Logger.ERR($"Failure while POST-int the new API Key to ZaldaLor using the deeplink to [{ipAddress}]");
                                            // On any failure after the key was created, revoking
                                            // removes it from memory and from the file, so a key
                                            // the peer never received cannot authorize requests.
                                            RevokeKey(keyName);
                                        }
                                    }
                                    else
                                    {
                                        Logger.ERR($"Failure while generating and POST-int the new API Key to ZaldaLor using the deeplink to [{ipAddress}]: {localResult}");
                                        RevokeKey(keyName);
                                    }
                                }
                                else
                                {
                                    Logger.ERR($"Failure while setting the base URI of the HTTP Client to reach ZaldaLor: {localResult}");
                                    RevokeKey(keyName);
                                }
                            }
                            else
                            {
                                Logger.ERR($"Failure while generating a new API key from the deeplink to [{ipAddress}]: {newKey}");
                            }

                            // The search ends after the first free name whether or not creation
                            // succeeded, so a failure never moves on to another index.
                            found = true;
                        }

                        ++index;
                    }
                }
                else
                {
                    Logger.ERR($"Failure while initializing the SecretManager, the deeplink couldn't generate a new key");
                }
            }
            else
            {
                Logger.ERR($"Failure while trying to build a URI using the given deeplink");
            }
        }

        //----------------------------------------------------------------------

        public Result<_> RevokeKey(string name)
        {
            // Also returned when the name is not found, because nothing changes ret in that case.
            Result<_> ret = Error.AAERROR_NOT_INITIALIZED;

            Initialize();
            if (m_keys is not null)
            {
                ApiKey? existingKey = m_keys.Content.Find(key => key.Name == name);

                if (existingKey is not null && m_keys.Content.Remove(existingKey))
                {
                    // Persists the removal. The write result becomes the method's result.
                    ret = m_container.EncryptDPAPI(System.Text.Encoding.UTF8.GetBytes(m_keys.Serialize()));
                    if (ret.Ok())
                    {
                        Logger.INF($"Key [{name}] has been revoked by the user and will not be available anymore");
                    }
                    else
                    {
                        Logger.ERR($"Failure while revoking the key and persisting this decision to the secured file: {ret}");
                        // Rolls back the in-memory removal so memory matches the file. The key
                        // goes back at the end of the list, not at its old position.
                        m_keys.Content.Add(existingKey);
                    }
                }
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public Result<_> CheckIsAuthorized(string accessKey, string secretKey)
        {
            Result<_> ret = Error.AAERROR_NOT_INITIALIZED;

            Initialize();
            if (m_keys is not null)
            {
                // Both values must match the same entry exactly. An access key paired with another
                // key's secret is rejected.
                ApiKey? existingKey = m_keys.Content.Find((key) => key.AccessKey == accessKey && key.SecretKey == secretKey);

                if (existingKey is not null)
                {
                    // Recording the usage makes every successful check a full rewrite of the file.
                    existingKey.LastUsageTimestamp = DateTime.Now.ToString();
                    ret = Error.AAOK;
                    // Authorization stands whatever this write returns.
                    m_container.EncryptDPAPI(System.Text.Encoding.UTF8.GetBytes(m_keys.Serialize()));
                    m_onChangeCallbacks.ForEach(action => action.Invoke(new ApiKey
                    {
                        Name = existingKey.Name,
                        AccessKey = existingKey.AccessKey,
                        SecretKey = existingKey.SecretKey,
                        Creationtimestamp = existingKey.Creationtimestamp,
                        LastUsageTimestamp = existingKey.LastUsageTimestamp
                    }));
                }
                else
                {
                    // Only the access key is logged. The supplied secret is not.
                    Logger.ERR($"Received an un-authorized payload with access key [{accessKey}] which is NOT part of our handled keys");
                    ret = Error.AAERROR_INVALID_PARAM;
                }
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public void AddOnChangeCallback(Action<ApiKey> callback)
        {
            // There is no removal method, so each callback stays registered for the lifetime of
            // the singleton.
            m_onChangeCallbacks.Add(callback);
        }

        //----------------------------------------------------------------------

        public void AddOnCreateCallback(Action<ApiKey> callback)
        {
            // Callbacks added after a key was created are not run for that key.
            m_onCreateCallbacks.Add(callback);
        }
    }
}
