/*
 * Holds the fixed product values the setup form hands to its licence client: the product code and
 * display name, the licensing server address, the store page, and the licence verification key as
 * PEM text with its line breaks kept as \n escapes.
 */
namespace MIROREX.Licence {
    /// <summary>Product-specific licensing values.</summary>
    public static class LicenceConfig {
        public const string Code = "plantools";                                  // licensing / site / update code
        public const string Name = "MIROREX Plan Tools for AutoCAD";              // full product name
        public const string Server = "https://mirorex.example";                    // licensing server
        /// <summary>
        /// The setup form also opens this link directly from its buy link, besides passing it to
        /// the client.
        /// </summary>
        public const string StoreUrl = "https://mirorex.example/plugins/mirorex/p/plantools"; // buy link
        // The licence verification key.
        public const string PublicKey = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA6/Phw25uKjX4T5jl9T0S\nWrTUEUDSSlpqstUbhZR4A12yKZVeOEJ8iDQpq5J3l1JBDzs8Ouv/QDWvUojOlM3d\ndPoNElAqz5XZTP43WsERy6rWKan0g61nkRsi8+g+g60/LXCNW4jI/hTLmlykDHUV\nEib4eQ758u8vfLy06FyKEznWkA2PexMudLRe8Vl0XRK/R7kJWWJeK+D1hRXVYbO7\n9kyWGfLaKLgCekQCIn/PRcmSDyh2na3LEKWtCYCgbV5x+nbSHhulOADFalm3DbLl\n2RRiHgZEVdeXT/CB8eMo2yMIANEZQsiOl/SYwRg73S6sA5D2M6cTYM2iE6uFHilq\n0QIDAQAB\n-----END PUBLIC KEY-----";
    }
}
