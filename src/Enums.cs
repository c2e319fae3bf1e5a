namespace EVMEMEX.ModulyModbus.Konfigurator
{
    // In the order of LangComboBox.
    public enum LanguageType { Polski, English, Deutsch, Русский, Český }

    public enum USBStatusType { NotFound, Connected }

    // Here rather than beside the module classes, so that it wins over System.Xml.ReadState.
    public enum ReadState { Success, Error }
}
