namespace NortaTo
{
    /// <summary>
    /// The device as doBind sends it in JSON and signInProfile sends it as form fields.
    /// </summary>
    public class DeviceDto
    {
        public string appVersion;
        public string clientId;
        public string name;
        public int osVersion;
        public string profileId;
        public string vendor;
        public string type;
    }
}
