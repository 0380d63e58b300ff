-- Store version 5: the firm's tax number, the holder's identity number and the customer contact.
BEGIN;
ALTER TABLE cert_register ADD COLUMN firm_vkn TEXT;
ALTER TABLE cert_register ADD COLUMN holder_tckn TEXT;
ALTER TABLE cert_register ADD COLUMN contact_email TEXT;
ALTER TABLE cert_register ADD COLUMN contact_phone TEXT;
INSERT INTO schema_migrations(version) VALUES (5);
COMMIT;
