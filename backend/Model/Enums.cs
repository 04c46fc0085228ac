namespace PublisherBackend.Model.Enums;

/// <summary>
/// Payout gateways. Several names of the module stand for one gateway; they are declared as aliases of
/// one value so that every caller keeps its name.
/// </summary>
public enum PayrollGateway
{
    NotDefined = 0,
    Unknown = NotDefined,
    YaPhone,
    YaKassa = YaPhone,
    YandexKassa = YaPhone,
    YaMoney,
    CityTroika,
    Perekrestok,
    Mts,
    LetyShops,
    Beeline,
    Charity,
    QiwiPhone,
    PhoneQiwi = QiwiPhone,
    QiwiPhoneNumber = QiwiPhone,
    QiwiWallet,
    CustomerApiBalance,
    Tele2,
    Backit,
    YaCard,
    CheckScan,
    Skrepka,
    Pyatorka,
    Odnoklassniki,
    Fake,
    LukoilCard,
    YaWallet,
    YaBankCard,
    YaBankSbp,
    YooMoney = YaBankSbp,
    ECommPay,
    EcommPay = ECommPay,
    Megafon,
    QiwiTerminalBankCard,
    QiwiTerminal = QiwiTerminalBankCard,
    QiwiTerminalPhone,
    RussianStandartCard,
    QiwiBankCardTopUp,
    TinkoffCards,
    TinkoffSbp = TinkoffCards,
    MnogoRu,
    LoonaVtb,
    RoyalClub,
    BeelineAsyncCode,
    QiwiBankCardTopUpPan,
    QiwiCardPan = QiwiBankCardTopUpPan,
    SolarStaff,
    SolarStaffTransfer = SolarStaff,
    RussianPostTransfer,
    BankInternational,
    Freedom,
    Kaspi,
    CardRuResidents,
    CardRuNonResidents,
    SepaCryptocurrency,
    CardKzResidents,
    YandexMoneyWallet,
    IpTransfer,
    YandexAccountToAccount
}

/// <summary>State of a payout in its gateway, as last reported by the executor.</summary>
public enum PayrollGatewayStatus
{
    InitStatus = 0
}

public enum CustomerCommunicationType
{
    Email,
    EmailVerification,
    PhoneVerification
}

public enum CustomerCardType
{
    RussianStandard,
    Psb
}

/// <summary>How a publisher's payouts are processed.</summary>
public enum WorkMode
{
    /// <summary>Bank webhooks are not processed; a customer with a red fraud report gets no payouts.</summary>
    Strategy3 = 3,
    /// <summary>A customer with a red fraud report gets payouts, marked as red.</summary>
    Strategy4 = 4
}
