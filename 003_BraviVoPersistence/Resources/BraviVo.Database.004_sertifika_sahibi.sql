-- Store version 4: the holder's name on e-signature records.
BEGIN;
ALTER TABLE cert_register ADD COLUMN holder_name TEXT;
INSERT INTO schema_migrations(version) VALUES (4);
COMMIT;
