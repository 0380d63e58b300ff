-- Store version 6: the register's personal fields are kept protected ("dp1:" envelopes).
-- SqliteAppStore.MigrateProtection opens the transaction itself (foreign keys off): it runs the
-- first part, copies every row into the new table through the field protector, then runs the
-- second part. No transaction statements here.
-- @@BOLUM-1@@
CREATE TABLE cert_register_v6 (
  id TEXT PRIMARY KEY,
  firm_name TEXT,
  firm_vkn_hash TEXT,
  kind TEXT NOT NULL CHECK (kind IN ('nes', 'mali_muhur', 'kep')),
  provider_code TEXT,
  serial_hash TEXT,
  holder_hash TEXT,
  valid_until TEXT NOT NULL,
  owner TEXT,
  renewal_step INTEGER NOT NULL,
  source TEXT NOT NULL CHECK (source IN ('card', 'manual', 'excel')),
  note TEXT,
  replaced_by TEXT REFERENCES cert_register(id),
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  holder_name TEXT,
  firm_vkn TEXT,
  holder_tckn TEXT,
  contact_email TEXT,
  contact_phone TEXT
);
-- @@BOLUM-2@@
DROP TABLE cert_register;
ALTER TABLE cert_register_v6 RENAME TO cert_register;
INSERT INTO schema_migrations(version) VALUES (6);
