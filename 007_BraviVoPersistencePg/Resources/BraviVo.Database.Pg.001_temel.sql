-- Register schema version 1. PgMigrator runs it as the bootstrap superuser inside its transaction,
-- resets the role afterwards and records the version in pusula.sema_surumleri.
-- The tables belong to pusula_sahip; the application role pusula_uyg only reads and writes rows.
CREATE SCHEMA pusula AUTHORIZATION pusula_sahip;
GRANT USAGE ON SCHEMA pusula TO pusula_uyg;
SET ROLE pusula_sahip;

CREATE TABLE pusula.sema_surumleri (
  surum integer PRIMARY KEY,
  ozet char(64) NOT NULL
);

CREATE TABLE pusula.cert_register (
  id uuid PRIMARY KEY,
  legacy_id text,
  firm_name text,
  firm_vkn_hash char(64),
  kind text NOT NULL CHECK (kind IN ('nes', 'mali_muhur', 'kep')),
  provider_code text,
  serial_hash char(64),
  holder_hash char(64),
  valid_until date NOT NULL,
  owner text,
  renewal_step smallint NOT NULL,
  source text NOT NULL CHECK (source IN ('card', 'manual', 'excel')),
  note text,
  -- Deferred, so a register can be copied or restored in any row order within one transaction.
  replaced_by uuid REFERENCES pusula.cert_register(id) DEFERRABLE INITIALLY DEFERRED,
  created_at timestamptz NOT NULL,
  updated_at timestamptz NOT NULL,
  holder_name text,
  firm_vkn text,
  holder_tckn text,
  contact_email text,
  contact_phone text
);

CREATE TABLE pusula.cert_notices (
  record_id uuid NOT NULL REFERENCES pusula.cert_register(id) ON DELETE CASCADE,
  valid_until date NOT NULL,
  threshold smallint NOT NULL,
  notified_at timestamptz NOT NULL,
  PRIMARY KEY (record_id, valid_until, threshold)
);

CREATE TABLE pusula.ayar (
  office_id uuid NOT NULL,
  anahtar text NOT NULL,
  deger jsonb NOT NULL,
  updated_at timestamptz NOT NULL DEFAULT now(),
  PRIMARY KEY (office_id, anahtar)
);

GRANT SELECT, INSERT, UPDATE, DELETE ON pusula.cert_register, pusula.cert_notices, pusula.ayar TO pusula_uyg;
