-- The code rules that CustomCode.GenCode reads, for SQL Server and for stubs/sqlserver.
CREATE TABLE T_SYS_CutomCode (
    ruleId nvarchar(50) NOT NULL PRIMARY KEY,
    defGen bit NOT NULL DEFAULT 0,
    defGenCode nvarchar(2000) NULL,
    genCode nvarchar(2000) NULL,
    tagfield nvarchar(128) NULL,
    ruleCode nvarchar(500) NULL
)
