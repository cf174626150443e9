CREATE TABLE [Cert] (
    [Feature] NVARCHAR(100) NOT NULL,
    [CertName] NVARCHAR(200) NOT NULL,
    [Thumbprint] NVARCHAR(64),
    [CertBinary] IMAGE,
    [DateModified] DATETIME,
    PRIMARY KEY ([Feature], [CertName])
);
