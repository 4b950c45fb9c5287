-- Version 1: the tables the engines and models read and write.

CREATE TABLE CRINFO (
    ProgramVer varchar,
    DBVer integer
);

CREATE TABLE BusinessUnit (
    ID integer primary key not null,
    FirmID integer,
    Name varchar,
    FullName varchar,
    Address varchar,
    Code varchar,
    TypeID integer,
    PhoneNumber varchar,
    Email varchar
);

CREATE TABLE BusinessUnitUser (
    ID varchar(36) primary key not null,
    UserID varchar,
    BusinessUnitID integer
);

CREATE TABLE Certificate (
    ID varchar(36) primary key not null,
    UserID varchar,
    CertKey varchar,
    SerialNumber varchar,
    EDRPOU varchar,
    DRFO varchar,
    Name varchar,
    Surname varchar,
    GivenName varchar,
    Title varchar,
    StartDate bigint,
    EndDate bigint,
    ChiefCashier integer
);

CREATE TABLE CrtParam (
    CashID integer,
    ParamName varchar,
    Val varchar,
    Type varchar
);

CREATE TABLE Customer (
    ID varchar(36) primary key not null,
    FirmID integer,
    Email varchar,
    CountryCode varchar
);

CREATE TABLE DKPPTYPE (
    ID integer primary key not null,
    ArchiveDate bigint,
    Num varchar,
    Name varchar
);

CREATE TABLE Firm (
    ID integer primary key not null,
    Name varchar,
    NameShort varchar,
    EDRPOU varchar,
    INN varchar,
    IsFiz integer,
    JurAdress varchar,
    PhoneNumber varchar,
    Email varchar,
    Site varchar,
    LogoBlob varchar,
    IsShowLogo integer
);

CREATE TABLE Goods (
    ID varchar(36) primary key not null,
    MainID varchar(36),
    FirmID integer,
    Name varchar,
    VendorCode varchar,
    Barcode varchar,
    TypeID integer,
    GoodsGroupID varchar(36),
    UnitTypeID integer,
    UKTZEDID integer,
    DKPPTypeID integer,
    Status integer,
    ArchiveDate bigint,
    NameToSearch varchar,
    VendorCodeToSearch varchar,
    DKPP varchar,
    ImgBlob varchar
);

CREATE TABLE GoodsGroup (
    ID varchar(36) primary key not null,
    FirmID integer,
    Name varchar,
    ArchiveDate bigint,
    Comment varchar,
    UnitTypeID integer,
    RateVATID integer,
    RateExciseID integer
);

CREATE TABLE GoodsRate (
    GoodsID varchar(36),
    RateID integer
);

CREATE TABLE GoodsType (
    ID integer primary key not null
);

CREATE TABLE Koatuu (
    ID varchar(36) primary key not null,
    Name varchar
);

CREATE TABLE MailSettings (
    ID varchar(36) primary key not null,
    FirmID integer,
    ServerAddress varchar,
    ServerPort integer,
    SSLEnabled integer,
    UserName varchar,
    EmailAddress varchar
);

CREATE TABLE OFFLINE_SESSION_INFO (
    ID integer primary key not null,
    RROID integer,
    SEED integer,
    NEXTLOCALNUM integer,
    NEXTOFFLINELOCALNUM integer,
    DURATION integer,
    MONTHLYDURATION integer,
    RROSTATE varchar,
    DOCNUMTOCHECK integer,
    STARTSEND integer
);

CREATE TABLE Operation (
    ID varchar(36) primary key not null,
    DocType integer,
    DocID varchar(36),
    GoodsID varchar(36),
    UnitPrice float,
    PriceIn float,
    PriceOut float,
    DiscountSource integer,
    PwnDir integer,
    PayerPactNum varchar,
    ExciseStamps varchar,
    DiscountSum float,
    LeftToPay float,
    AlreadyPayed float,
    CustomDiscountAmount float,
    CustomDiscountType integer,
    Comment varchar,
    Quantity float
);

CREATE TABLE PaymentForm (
    ID integer primary key not null,
    Name varchar
);

CREATE TABLE Price (
    ID varchar(36) primary key not null,
    GoodsID varchar(36),
    BusinessUnitID integer,
    Sum float,
    SumIn float,
    TradeMargin float,
    Quantity float,
    BegDate bigint,
    EndDate bigint,
    Status integer,
    ClientSyncDate bigint
);

CREATE TABLE Rate (
    ID integer primary key not null,
    TypeID integer,
    Code varchar,
    Amount float,
    Letter varchar,
    ArchiveDate bigint,
    FirmID integer,
    ParentID integer
);

CREATE TABLE Receipt (
    ID varchar(36) primary key not null,
    Status integer,
    PaymentStatus integer,
    DocType integer,
    DocSubType integer,
    ShiftID varchar(36),
    OrderDate bigint,
    Sum float,
    RoundSum float,
    NonRoundSum float,
    DiscountSum float,
    VATSum float,
    ExciseSum float,
    AdditionalTaxSum float,
    SumOnCashRegister float,
    DiscountMethod integer,
    Discount float,
    FiscalNumber varchar,
    ParentReceiptID varchar(36),
    ReturnReason varchar,
    Comment varchar,
    CommentDPS varchar,
    QRCode blob,
    XMLBlob blob,
    Ordernum integer,
    OflsID integer,
    Sent integer,
    PrePayOrderNum varchar,
    Source integer,
    PaymentOrder integer,
    LeftToPay float,
    AlreadyPayed float,
    PwnSumIssued float,
    PwnSumReceived float,
    ParentFiscalNumber varchar,
    ParentRROFiscalNumber varchar,
    ControlNumber varchar,
    SubjectKeyID varchar
);

CREATE TABLE ReceiptPay (
    ID varchar(36) primary key not null,
    ReceiptID varchar(36),
    ReportID varchar(36),
    ReceiptType integer,
    PaymentFormID integer,
    PaymentSubTypeID integer,
    TotalSum float,
    ProvidedSum float,
    RemainderSum float,
    TerminalID varchar,
    ApprovalCode varchar,
    RRN varchar,
    IssuerName varchar,
    PAN varchar,
    TransactionDate bigint,
    SignVerif integer,
    AcquireName varchar,
    InvoiceNumber integer,
    ParentRRN varchar
);

CREATE TABLE ReceiptRate (
    ID varchar(36) primary key not null,
    ReceiptID varchar(36),
    ReportID varchar(36),
    ReceiptType integer,
    RateID integer,
    Sum float,
    Turnover float,
    DiscountSum float,
    RemovedTaxes float
);

CREATE TABLE Report (
    ID varchar(36) primary key not null,
    Type integer,
    ShiftId varchar(36),
    OrderDate bigint,
    OrderNum integer,
    OrderTaxNum varchar,
    SumReal float,
    SumRet float,
    TaxSumReal float,
    TaxSumRet float,
    ServiceInput float,
    ServiceOutput float,
    OrderCount integer,
    OrderExpCount integer,
    OrderLast integer,
    OFLSID integer,
    Sent integer,
    Status integer,
    XML blob,
    Comment varchar,
    Source integer
);

CREATE TABLE Rro (
    ID integer primary key not null,
    BusinessUnitID integer,
    Name varchar,
    LocalNumber integer,
    RegisterDate bigint,
    ReceiptCount integer,
    PostponedReceiptCount integer,
    ServiceInputedMoney float,
    ServiceOutputedMoney float,
    CashAmount float,
    TypeID integer,
    Mode integer,
    CurrentState integer,
    DocType integer,
    PaymentMethod integer,
    PaymentOrder integer,
    CurrentReceiptID varchar(36),
    IsOpened integer,
    AutoClosing integer,
    PriceCanModify integer,
    ReturnCanModify integer,
    Settings varchar,
    TestMode integer
);

CREATE TABLE RroUser (
    ID varchar(36) primary key not null,
    UserID varchar,
    RroID integer
);

CREATE TABLE Shift (
    ID varchar(36) primary key not null,
    UserID varchar,
    RROID integer,
    LANLARELNumber varchar,
    DateBeg bigint,
    DateEnd bigint,
    FirmName varchar,
    BusinessUnitName varchar,
    BusinessUnitAddress varchar,
    CashierName varchar,
    TestMode integer,
    OpenSubjectKeyID varchar,
    CloseSubjectKeyID varchar
);

CREATE TABLE TableMarks (
    TableID integer,
    ID_Long integer,
    ID_Guid varchar(36),
    ID_String varchar
);

CREATE TABLE UKTZED (
    ID integer primary key not null,
    Code varchar,
    Name varchar,
    ArchiveDate bigint
);

CREATE TABLE UnitType (
    ID integer primary key not null,
    ArchiveDate bigint,
    NumberOfDecimals integer,
    Num varchar,
    ShortName varchar,
    Name varchar,
    HasWeight integer
);

CREATE TABLE User (
    ID varchar primary key not null,
    DRFO varchar,
    FIO varchar,
    Passport varchar,
    PhoneNumber varchar,
    Email varchar,
    Login varchar,
    Comment varchar
);

CREATE TABLE UserParam (
    ID integer primary key autoincrement not null,
    UserID varchar,
    ParamName varchar,
    Val varchar,
    Location varchar,
    FirmID integer,
    BusinessUnitId integer
);
