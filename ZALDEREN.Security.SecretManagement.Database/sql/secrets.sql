-- The secrets table: one row for each version of a secret. SECRET holds the ciphertext and SALT
-- the salt it was encrypted with. Oracle DDL that SQLite (the Oracle stand-in) also accepts.
CREATE TABLE SECRETS (
    ID           NUMBER(10)     NOT NULL,
    NAME         VARCHAR2(200)  NOT NULL,
    SECRET       VARCHAR2(4000) NOT NULL,
    SALT         VARCHAR2(200)  NOT NULL,
    VERSION      NUMBER(10)     NOT NULL,
    DESCRIPTION  VARCHAR2(1000),
    CREATEDDATE  TIMESTAMP      NOT NULL,
    CREATEDBYAPP VARCHAR2(200)  NOT NULL,
    CONSTRAINT SECRETS_PK PRIMARY KEY (ID),
    CONSTRAINT SECRETS_NAME_VERSION_UK UNIQUE (NAME, VERSION)
);
