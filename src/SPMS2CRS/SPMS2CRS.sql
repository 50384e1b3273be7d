-- The CRS tables that SPMS2CRS reads and writes (MariaDB)

CREATE TABLE SdVenues (
    VenueID INT NOT NULL PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    AdminEmail VARCHAR(100) NULL,
    ExpediaUserName VARCHAR(50) NULL,
    ExpediaPassword VARCHAR(50) NULL,
    SaveCancelAsNoShow BOOL NOT NULL DEFAULT 0
);

CREATE TABLE SdRoomTypes (
    ProductTypeID INT NOT NULL PRIMARY KEY,
    VenueID INT NOT NULL,
    Name VARCHAR(100) NOT NULL,
    ExpediaHotelCode VARCHAR(20) NULL,
    ExpediaRoomCode VARCHAR(20) NULL
);

CREATE TABLE SdProducts (
    ProductID INT NOT NULL PRIMARY KEY,
    VenueID INT NOT NULL,
    ProductTypeID INT NOT NULL,
    Name VARCHAR(100) NOT NULL
);

CREATE TABLE SdContacts (
    ContactID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    FirstName VARCHAR(100) NULL,
    LastName VARCHAR(100) NULL,
    Cell VARCHAR(50) NULL,
    Email VARCHAR(100) NULL,
    AddressCode VARCHAR(10) NULL
);

CREATE TABLE SdReservations (
    Row_ReservationID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ReservationID INT NOT NULL DEFAULT 0,
    VenueID INT NOT NULL,
    ChannelID INT NOT NULL,
    WebResNumber VARCHAR(50) NULL,
    HotelCode VARCHAR(20) NULL,
    ContactID INT NOT NULL,
    ReservationStatusID INT NOT NULL DEFAULT 0,
    ProductTypeID INT NOT NULL,
    ProductID INT NOT NULL,
    RateNameID INT NOT NULL DEFAULT 0,
    DateArrival DATE NOT NULL,
    DateDeparture DATE NOT NULL,
    Adults INT NOT NULL,
    PricePerDayUnit DECIMAL(12,2) NOT NULL DEFAULT 0,
    AccommodationTotal DECIMAL(12,2) NOT NULL DEFAULT 0,
    DepositTotal DECIMAL(12,2) NOT NULL DEFAULT 0,
    Remarks TEXT NULL,
    InternationalGroundHandler VARCHAR(50) NULL,
    BookedByName VARCHAR(100) NULL,
    IsActive BOOL NOT NULL DEFAULT 1,
    NoShow BOOL NOT NULL DEFAULT 0,
    CRS_MustBeCanceled BOOL NOT NULL DEFAULT 0,
    CancelAmendedDate DATETIME NULL,
    CancelUser VARCHAR(50) NULL,
    CancelReason VARCHAR(200) NULL,
    INDEX (VenueID, WebResNumber)
);

CREATE TABLE SdReservationRates (
    Row_ReservationID INT NOT NULL,
    EffectiveDate DATE NOT NULL,
    AmountBeforeTax DECIMAL(12,2) NOT NULL,
    AmountAfterTax DECIMAL(12,2) NOT NULL,
    PRIMARY KEY (Row_ReservationID, EffectiveDate)
);

CREATE TABLE SdTransactions (
    TransactionID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Row_ReservationID INT NOT NULL,
    TransactionDate DATE NOT NULL,
    Description VARCHAR(200) NOT NULL,
    Amount DECIMAL(12,2) NOT NULL,
    Cancelled BOOL NOT NULL DEFAULT 0,
    CancelReason VARCHAR(200) NULL,
    CancelUserID INT NULL,
    CancelDate DATETIME NULL,
    INDEX (Row_ReservationID)
);

CREATE TABLE SdRateNames (
    RateNameID INT NOT NULL PRIMARY KEY,
    VenueID INT NOT NULL,
    ChannelID INT NOT NULL,
    ChannelRatePlanID VARCHAR(50) NOT NULL,
    ProductTypeID INT NOT NULL,
    Name VARCHAR(100) NOT NULL
);

CREATE TABLE SdPackageExtras (
    PackageExtraID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    RateNameID INT NOT NULL,
    Description VARCHAR(200) NOT NULL,
    Amount DECIMAL(12,2) NOT NULL,
    ValidFrom DATE NOT NULL,
    ValidTo DATE NOT NULL
);

CREATE TABLE SdUndownloadables (
    WebResNumber VARCHAR(50) NOT NULL,
    VenueID INT NOT NULL,
    HotelCode VARCHAR(20) NULL,
    RoomCode VARCHAR(20) NULL,
    DateAdded DATETIME NOT NULL,
    INDEX (WebResNumber)
);

CREATE TABLE SdLog (
    LogID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    LogDate DATETIME NOT NULL,
    VenueID INT NOT NULL,
    LogType INT NOT NULL,
    LogText MEDIUMTEXT NOT NULL
);
