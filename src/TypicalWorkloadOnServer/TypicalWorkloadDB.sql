-- Schema of TypicalWorkloadDB: recorded statements, their groups of values and the values.
CREATE TABLE TB_Query (
    QuerID INT IDENTITY(1,1) PRIMARY KEY,
    Text VARCHAR(MAX),
    UsedCount INT,
    Created DATETIME,
    Type VARCHAR(10),
    ParametersCount INT
);
GO
CREATE TABLE TB_QueryParam (
    QuerParID INT IDENTITY(1,1) PRIMARY KEY,
    QuerID INT,
    Created DATETIME,
    FOREIGN KEY (QuerID) REFERENCES TB_Query (QuerID)
);
GO
CREATE TABLE TB_Param (
    ParID INT IDENTITY(1,1) PRIMARY KEY,
    QuerParID INT,
    Value VARCHAR(MAX),
    [Order] INT,
    FOREIGN KEY (QuerParID) REFERENCES TB_QueryParam (QuerParID)
);
