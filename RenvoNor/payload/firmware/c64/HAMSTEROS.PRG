Stand-in placeholder for HAMSTEROS.PRG. The maker's firmware is not part of this repository.
