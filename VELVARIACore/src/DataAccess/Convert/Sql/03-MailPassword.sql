-- Version 3: the mail settings keep the server's password, encrypted with AESHelper (FirmEngine).

ALTER TABLE MailSettings ADD COLUMN EmailPasswordCrypted blob;
