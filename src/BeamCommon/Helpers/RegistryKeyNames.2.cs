namespace BeamCommon.Helpers
{
    public static class RegistryKeyNames
    {
        public static readonly string EnableAdal = "EnableADAL";

        public static readonly string UiSuppressionMode = "UISuppressionMode";
    }
}
